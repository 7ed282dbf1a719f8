namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>The window whose storage provider the movie file pickers use.</summary>
    private global::Avalonia.Controls.TopLevel StorageTopLevel => this;
}
