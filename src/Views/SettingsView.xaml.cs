/*
 * Code-behind for the settings tab view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
