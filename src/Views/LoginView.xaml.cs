/*
 * Code-behind for the sign-in window; it only loads its XAML.
 */
using System.Windows;

namespace ZALNEVEL.Views
{
    public partial class LoginView : Window
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
