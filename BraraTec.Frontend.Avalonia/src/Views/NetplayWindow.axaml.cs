/*
 * Defines two init-only data types for netplay. One carries everything needed to open the netplay
 * window: mode, endpoint, input delay, last frame and hash, content identity, lobby settings, and
 * callbacks that capture and apply emulator state. The other summarizes a configured session for
 * the parent window, repeating the mode, session id, content hash, input delay, listener, lobby
 * session and display name, and adding a start frame and host address.
 */
using System;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using BraraTec.Host;
using BraraTec.Host.Netplay;
using BraraTec.Host.Netplay.Lobby;
using BraraTec.Tas;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>Options for opening the netplay window.</summary>
internal sealed class NetplayWindowOptions
{
    /// <summary>
    /// Mode, DiscId, ContentHash, CaptureState and ApplyState are required, so an object
    /// initializer that leaves any of them out does not compile.
    /// </summary>
    public required NetplayDialogMode Mode { get; init; }
    /// <summary>
    /// Host and port default to the loopback address and 5600 when the caller does not set them.
    /// </summary>
    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 5600;
    /// <summary>
    /// Because InputDelay is a byte, it is limited to 0–255, and it defaults to 4.
    /// </summary>
    public byte InputDelay { get; init; } = 4;
    public int ReconnectTimeoutSeconds { get; init; } = 30;
    /// <summary>
    /// LastFrame and LastFrameHash default to zero when they are not set.
    /// </summary>
    public long LastFrame { get; init; }
    public uint LastFrameHash { get; init; }
    public required string DiscId { get; init; }
    public required ulong ContentHash { get; init; }
    public ulong SessionId { get; init; }
    public NetplayControlListener? Listener { get; init; }

    // Lobby mode:
    public bool UseLobby { get; init; }
    public string LobbyUrl { get; init; } = "https://lobby.example";
    /// <summary>
    /// Environment.UserName is read each time an instance is created without an explicit
    /// DisplayName.
    /// </summary>
    public string DisplayName { get; init; } = System.Environment.UserName;
    public LobbyNetplaySession? LobbySession { get; init; }
    /// <summary>
    /// JoinCode defaults to an empty string rather than null.
    /// </summary>
    public string JoinCode { get; init; } = string.Empty;
    public required Func<NetplayStateMessage> CaptureState { get; init; }
    /// <summary>
    /// ApplyState takes a captured state message and returns a nullable string.
    /// </summary>
    public required Func<NetplayStateMessage, string?> ApplyState { get; init; }
}

/// <summary>Session-facing summary for the parent window.</summary>
internal sealed class NetplaySetup
{
    public required NetplayDialogMode Mode { get; init; }
    public required ulong SessionId { get; init; }
    public required ulong ContentHash { get; init; }
    /// <summary>
    /// Unlike LastFrame in the options, StartFrame has no default and must be given.
    /// </summary>
    public required long StartFrame { get; init; }
    public required byte InputDelay { get; init; }
    public required string HostAddress { get; init; }
    public required int Port { get; init; }
    public NetplayControlListener? Listener { get; init; }
    public LobbyNetplaySession? Lobby { get; init; }
    public string DisplayName { get; init; } = string.Empty;
}
