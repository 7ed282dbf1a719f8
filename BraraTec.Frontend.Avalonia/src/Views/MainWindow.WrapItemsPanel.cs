using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>Horizontal wrap panel used as an items panel in the window layout.</summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanel =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });
}
