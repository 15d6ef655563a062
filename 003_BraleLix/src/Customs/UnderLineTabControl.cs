using System.Windows;
using System.Windows.Controls;

namespace BraleLix.Customs
{
    /// <summary>
    /// A tab control that underlines the selected tab's header; the line is thicker on a "2k"
    /// screen.
    /// </summary>
    public class UnderLineTabControl : TabControl
    {
        public static readonly DependencyProperty UnderLineThicknessProperty = DependencyProperty.Register(
            nameof(UnderLineThickness), typeof(Thickness), typeof(UnderLineTabControl), new PropertyMetadata(new Thickness(0, 0, 0, 2)));

        public Thickness UnderLineThickness
        {
            get { return (Thickness)GetValue(UnderLineThicknessProperty); }
            set { SetValue(UnderLineThicknessProperty, value); }
        }

        public void AdjustUnderLine(bool is2k)
        {
            UnderLineThickness = new Thickness(0, 0, 0, is2k ? 3 : 2);
        }
    }
}
