/*
 * Code-behind for the server tab view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views
{
    public partial class ServerView : UserControl
    {
        public ServerView()
        {
            InitializeComponent();
        }
    }
}
