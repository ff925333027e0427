using System.Windows.Controls;

namespace GalriTix
{
    /// <summary>
    /// A ring that keeps turning while a chapter loads behind the overlay.
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            InitializeComponent();
        }
    }
}
