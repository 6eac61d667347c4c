/*
 * Holds a login form in StackPanel1 and a subscribe-or-login choice in StackPanel2. Both share one
 * Grid cell, so the two click handlers swap their visibility to show one panel at a time.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views.Login
{
    /// <summary>
    /// Interaction logic for NotAuthenticated.xaml
    /// </summary>
    public partial class NotAuthenticated : UserControl
    {
        public NotAuthenticated()
        {
            // Subscribing before InitializeComponent is harmless, because Loaded fires only once
            // the control joins the visual tree.
            Loaded += NotAuthenticated_Loaded;
            InitializeComponent();
        }

        private void NotAuthenticated_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Leaves the login form for the subscribe-or-login choice.
        /// </summary>
        private void back_Click(object sender, RoutedEventArgs e)
        {
            StackPanel1.Visibility=Visibility.Collapsed;
            StackPanel2.Visibility=Visibility.Visible;
        }

        private void Login2_Click(object sender, RoutedEventArgs e)
        {
            StackPanel1.Visibility=Visibility.Visible;
            StackPanel2.Visibility=Visibility.Collapsed;
        }
    }
}
