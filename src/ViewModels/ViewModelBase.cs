/*
 * Shared base that gives every view model ObservableObject change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DralaTra.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
