/*
 * User control made entirely in XAML; this code only loads the markup via InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraleLix
{
    /// <summary>
    /// PreviewControl.xaml 的互動邏輯
    /// </summary>
    partial class PreviewControl : UserControl
    {
        #region Constructor

        public PreviewControl()
        {
            InitializeComponent();
        }

        #endregion
    }
}
