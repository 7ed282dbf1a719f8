/*
 * Common base that gives view models the toolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BraraTec.Frontend.Avalonia.ViewModels;

public abstract class ViewModelBase : ObservableObject;
