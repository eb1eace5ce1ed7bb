/*
 * Avalonia user control whose constructor builds its layout from the paired markup.
 */
using Avalonia.Controls;

namespace VAClient.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Without this call the control would have no content to show.
            InitializeComponent();
        }
    }
}
