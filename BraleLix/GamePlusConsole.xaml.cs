/*
 * User control defined wholly by its XAML; the code only loads that markup through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraleLix
{
    /// <summary>
    /// GamePlusConsole.xaml 的互動邏輯
    /// </summary>
    partial class GamePlusConsole : UserControl
    {
        #region Constructor

        public GamePlusConsole()
        {
            InitializeComponent();
        }

        #endregion
    }
}
