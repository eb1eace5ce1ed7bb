/*
 * Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VAClient.Views;

public partial class FlightView : UserControl
{
    public FlightView()
    {
        // Builds the visual tree defined in the XAML markup.
        InitializeComponent();
    }
}
