/*
 * Constructs ImageSize from a width, a height and a unit string for each, then checks the parsed
 * ImageUnit and the derived em and pixel values, separately for width and height. Unit strings
 * match regardless of case ("PT", "Em"), and an empty unit gives NONE.
 */
using Xunit;

namespace GalriTix.Tests
{
    public class ImageSizeTests
    {
        /// <summary>
        /// Worked conversions: 50% gives 0.5, 32px and 24pt each give 2em, and 2em gives 32px; in
        /// these cases the pixel value is 0 for every unit except em.
        /// </summary>
        [Theory]
        [InlineData("%", 50, ImageUnit.PERCENT, 0.5, 0)]
        [InlineData("px", 32, ImageUnit.PIXELS, 2, 0)]
        [InlineData("PT", 24, ImageUnit.POINTS, 2, 0)]
        [InlineData("em", 2, ImageUnit.EM, 2, 32)]
        [InlineData("", 10, ImageUnit.NONE, 1, 0)]
        public void EachUnitOfTheWidth(string unit, double width, ImageUnit expectedUnit, double em, double px)
        {
            var size = new ImageSize(width, 0, unit, "");

            Assert.Equal(expectedUnit, size.WidthUnit);
            Assert.Equal(em, size.WidthEm);
            Assert.Equal(px, size.WidthPx);
            Assert.Equal(ImageUnit.NONE, size.HeightUnit);
        }

        [Theory]
        [InlineData("%", 50, ImageUnit.PERCENT, 0.5, 0)]
        [InlineData("px", 32, ImageUnit.PIXELS, 2, 0)]
        [InlineData("pt", 24, ImageUnit.POINTS, 2, 0)]
        [InlineData("Em", 2, ImageUnit.EM, 2, 32)]
        public void EachUnitOfTheHeightAndTheUnitItReports(string unit, double height, ImageUnit expectedUnit, double em, double px)
        {
            // The width unit is empty, so the overall ImageUnit follows the height's unit in these
            // cases.
            var size = new ImageSize(0, height, "", unit);

            Assert.Equal(expectedUnit, size.HeightUnit);
            Assert.Equal(em, size.HeightEm);
            Assert.Equal(px, size.HeightPx);
            Assert.Equal(expectedUnit, size.ImageUnit);
        }
    }
}
