/*
 * WPF user control whose content comes entirely from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Meldatec.UI
{
    public partial class AccountPage : UserControl
    {
        public AccountPage()
        {
            // Builds the XAML-defined elements; named elements are usable only after this call.
            InitializeComponent();
        }
    }
}
