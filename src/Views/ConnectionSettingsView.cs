/*
 * Lets the user pick one of four options by clicking a Border tagged "1" to "4". The picked
 * option's Image shows f1.png and the other three show documentdownload.png. The button opens a
 * web page, but only while the check box is ticked. The selection lives only in which images are
 * shown; no field records it, and the images have no source until the first click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ZALNEVEL.Views
{
    /// <summary>
    /// Logique d'interaction pour ConnectionSettingsView.xaml
    /// </summary>
    public partial class ConnectionSettingsView : UserControl
    {
        public ConnectionSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to MouseDown, so any mouse button selects. A Tag outside "1" to "4" matches no
        /// case and leaves every image unchanged. Each case sets all four images, so exactly one
        /// shows f1.png afterwards; for example, Tag "3" gives select3 f1.png and select1, select2
        /// and select4 documentdownload.png.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switch ((sender as Border)?.Tag.ToString())
            {
                case "1":
                    select1.Source = new BitmapImage(new Uri("/Resources/f1.png", UriKind.Relative));
                    select2.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select3.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select4.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    break;
                case "2":
                    select2.Source = new BitmapImage(new Uri("/Resources/f1.png", UriKind.Relative));
                    select1.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select3.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select4.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    break;
                case "3":
                    select2.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select1.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select4.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select3.Source = new BitmapImage(new Uri("/Resources/f1.png", UriKind.Relative));
                    break;
                case "4":
                    select2.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select3.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select1.Source = new BitmapImage(new Uri("/Resources/documentdownload.png", UriKind.Relative));
                    select4.Source = new BitmapImage(new Uri("/Resources/f1.png", UriKind.Relative));
                    break;
            }
        }

        /// <summary>
        /// IsChecked is a nullable bool, null when indeterminate, so the page opens only when it is
        /// exactly true. On .NET Framework, Process.Start hands the address to the shell, which
        /// opens the default browser.
        /// </summary>
        private void B1(object sender, RoutedEventArgs e)
        {
            if (chec1.IsChecked != null && chec1.IsChecked.Value == true)
            {
                System.Diagnostics.Process.Start("https://www.google.com");
            }
        }
    }
}
