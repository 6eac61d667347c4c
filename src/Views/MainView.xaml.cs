/*
 * Code-behind for the main window; it only loads its XAML.
 */
using System.Windows;

namespace ZALNEVEL.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}
