/*
 * Code-behind for the installing window; it only loads its XAML.
 */
using System.Windows;

namespace ZALNEVEL.Views
{
    public partial class InstallingWindow : Window
    {
        public InstallingWindow()
        {
            InitializeComponent();
        }
    }
}
