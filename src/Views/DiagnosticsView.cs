/*
 * Lets the user pick one of four options by clicking a Border tagged "1" to "4", marking the
 * picked option's Image with f1.png and the other three with documentdownload.png. Its button
 * opens a purchase page in the browser, but only while the check box is ticked. The selection is
 * kept only in the images shown, which have no source before the first click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ZALNEVEL.Views
{
    /// <summary>
    /// Logique d'interaction pour DiagnosticsView.xaml
    /// </summary>
    public partial class DiagnosticsView : UserControl
    {
        public DiagnosticsView()
        {
            InitializeComponent();
        }

        private void LogText_OnTextChanged(object sender, TextChangedEventArgs e)
        {
        }
        
        /// <summary>
        /// Wired to each Border's MouseDown, so any mouse button selects. The Tag string picks the
        /// case, and each case sets all four images, so exactly one shows f1.png; for example, Tag
        /// "2" gives select2 f1.png. If the handler is reached from the first Image, sender is not
        /// a Border, ?. yields null, no case matches and nothing changes. The enclosing Border's
        /// MouseDown then makes the selection.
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
        /// IsChecked is a nullable bool, so an unticked or indeterminate box opens nothing. On .NET
        /// Framework, Process.Start passes the address to the shell, which opens it in the default
        /// browser.
        /// </summary>
        private void B1(object sender, RoutedEventArgs e)
        {
            if (chec1.IsChecked != null && chec1.IsChecked.Value == true)
            {
                System.Diagnostics.Process.Start("https://lannovio.example/index.php?rp=/store/lannovio");
            }
        }
    }
}
