/*
 * Holds an image's size either as raw pixel dimensions taken from a Size or as CSS-style width and
 * height values with units, each converted to an em value. Width and height are parsed
 * independently, and ImageUnit reports the width unit unless it is NONE, in which case it reports
 * the height unit.
 */
using System.Drawing;

namespace GalriTix
{
    public class ImageSize
    {
        public ImageSize() { }
        
        public ImageSize(Size size)
        {
            this.ImageWidth = size.Width;
            this.ImageHeight = size.Height;
        }

        /// <summary>
        /// Both unit strings must be non-null, and they are compared after ToLower, so "PX" counts
        /// as px. To get em, percent divides by 100, px by 16 and pt by 12, while em is kept as is
        /// and also multiplied by 16 into the Px value. For example 24px, 150% and 18pt all give
        /// 1.5. Any other unit gives an em value of 1 and unit NONE.
        /// </summary>
        public ImageSize(double width, double height, string widthUnit, string heightUnit)
        {
            Width = width;
            Height = height;
            if (string.Compare(widthUnit.ToLower(), "%") == 0)
            {
                WidthEm = width / 100;
                WidthUnit = ImageUnit.PERCENT;
            }
            else if (string.Compare(widthUnit.ToLower(), "px") == 0)
            {
                WidthEm = width / 16;
                WidthUnit = ImageUnit.PIXELS;
            }
            else if (string.Compare(widthUnit.ToLower(), "pt") == 0)
            {
                WidthEm = width / 12;
                WidthUnit = ImageUnit.POINTS;
            }
            else if (string.Compare(widthUnit.ToLower(), "em") == 0)
            {
                WidthEm = width;
                // WidthPx and HeightPx are filled only for em units; for other units they stay 0.
                WidthPx = width * 16;
                WidthUnit = ImageUnit.EM;
            }
            else
            {
                WidthEm = 1;
                WidthUnit = ImageUnit.NONE;
            }

            if (string.Compare(heightUnit.ToLower(), "%") == 0)
            {
                HeightEm = height / 100;
                HeightUnit = ImageUnit.PERCENT;
            }
            else if (string.Compare(heightUnit.ToLower(), "px") == 0)
            {
                HeightEm = height / 16;
                HeightUnit = ImageUnit.PIXELS;
            }
            else if (string.Compare(heightUnit.ToLower(), "pt") == 0)
            {
                HeightEm = height / 12;
                HeightUnit = ImageUnit.POINTS;
            }
            else if (string.Compare(heightUnit.ToLower(), "em") == 0)
            {
                HeightEm = height;
                HeightPx = height * 16;
                HeightUnit = ImageUnit.EM;
            }
            else
            {
                HeightEm = 1;
                HeightUnit = ImageUnit.NONE;
            }
        }

        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double WidthEm { get; set; }
        public double HeightEm { get; set; }
        public double WidthPx { get; set; }
        public double HeightPx { get; set; }
        public ImageUnit WidthUnit { get; set; }
        public ImageUnit HeightUnit { get; set; }
        public ImageUnit ImageUnit
        {
            get
            {
                return WidthUnit == GalriTix.ImageUnit.NONE ? HeightUnit : WidthUnit;
            }
        }
        public bool HasValue
        {
            get
            {
                // An instance built from a Size keeps Width and Height at 0, so HasValue is false
                // even though ImageWidth and ImageHeight are set.
                return Width > 0 || Height > 0;
            }
        }
        public bool IsComputed { get; set; }
    }
}
