/*
 * Top-up view code-behind: it only loads the XAML markup it pairs with.
 */
using System.Windows.Controls;

namespace MitaRix.DesktopPos.Views;

public partial class TopUpView : UserControl
{
    public TopUpView()
    {
        InitializeComponent();
    }
}
