/*
 * Shows the help screen, whose content is defined only in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views.Information
{
    /// <summary>
    /// Interaction logic for HelpView.xaml
    /// </summary>
    public partial class HelpView : UserControl
    {
        public HelpView()
        {
            InitializeComponent();
        }
    }
}
