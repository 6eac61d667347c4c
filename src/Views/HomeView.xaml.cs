/*
 * Code-behind for the home tab view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
