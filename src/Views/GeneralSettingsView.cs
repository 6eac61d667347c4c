/*
 * Holds the plan, protocol and dark-mode controls declared in its XAML; no handlers are attached
 * in code.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views
{
    /// <summary>
    /// Logique d'interaction pour GeneralSettingsView.xaml
    /// </summary>
    public partial class GeneralSettingsView : UserControl
    {
        public GeneralSettingsView()
        {
            InitializeComponent();
        }
    }
}
