using CommunityToolkit.Mvvm.ComponentModel;

namespace VAClient.ViewModels;

/// <summary>
/// The base of the client's view models: property change notification for the views' bindings.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
