namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>What the netplay window is opened for: a new session or a reconnect, as host or guest.</summary>
internal enum NetplayDialogMode
{
    Host,
    Join,
    ReconnectHost,
    ReconnectJoin,
}
