/*
 * Shows a progress screen whose layout comes entirely from its XAML, with no behaviour in code.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNEVEL.Views.Login
{
    /// <summary>
    /// Interaction logic for InProgress.xaml
    /// </summary>
    public partial class InProgress : UserControl
    {
        public InProgress()
        {
            InitializeComponent();
        }
    }
}
