/*
 * Inquiry view code-behind: it only loads the XAML markup it pairs with.
 */
using System.Windows.Controls;

namespace MitaRix.DesktopPos.Views;

public partial class InquiryView : UserControl
{
    public InquiryView()
    {
        InitializeComponent();
    }
}
