/*
 * Shows the connected screen; its disconnect button has no handler attached in code.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views.Home
{
    /// <summary>
    /// Interaction logic for Connected.xaml
    /// </summary>
    public partial class Connected : UserControl
    {
        public Connected()
        {
            InitializeComponent();
        }
    }
}
