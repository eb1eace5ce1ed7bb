/*
 * Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace VAClient.Views;

public partial class SignInView : UserControl
{
    public SignInView()
    {
        InitializeComponent();
    }
}
