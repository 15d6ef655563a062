using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace BraleLix.Customs
{
    /// <summary>
    /// A tab control that underlines the selected tab's header; the line is thicker on a "2k"
    /// screen. The header of the tab at an index is HeaderSource's item at that index.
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

        public static readonly DependencyProperty HeaderSourceProperty = DependencyProperty.Register(
            nameof(HeaderSource), typeof(IList), typeof(UnderLineTabControl), new PropertyMetadata(null, (d, e) => ((UnderLineTabControl)d).Items.Refresh()));

        public IList HeaderSource
        {
            get { return (IList)GetValue(HeaderSourceProperty); }
            set { SetValue(HeaderSourceProperty, value); }
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var index = Items.IndexOf(item);
            if (HeaderSource != null && index >= 0 && index < HeaderSource.Count)
            {
                ((TabItem)element).Header = HeaderSource[index];
            }
        }

        public void AdjustUnderLine(bool is2k)
        {
            UnderLineThickness = new Thickness(0, 0, 0, is2k ? 3 : 2);
        }
    }
}
