/*
 * Holds the main view's greeting text, which starts as "No game loaded."; the toolkit's source
 * generator turns the attributed field into a notifying Greeting property.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BraraTec.Audio;
using BraraTec.Cheats;
using BraraTec.Frontend.Avalonia;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Tas;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Frontend.Avalonia.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _greeting = "No game loaded.";
}
