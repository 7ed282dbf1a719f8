/*
 * Declares netplay session states plus byte-backed roles, close and control reasons, join kinds
 * and message types.
 */
using System.Buffers;
using System.Collections.Concurrent;

namespace BraraTec.Host.Netplay;

public enum NetplaySessionState
{
    Created,
    Handshaking,
    Running,
    Completed,
    Desynchronized,
    TimedOut,
    Failed
}

public enum NetplayRole : byte
{
    Host,
    Join
}

public enum NetplayByeReason : byte
{
    Normal,
    Desync,
    ContentMismatch,
    Timeout,
    ProtocolError,
    PeerStopped
}

public enum NetplayControlReason : byte
{
    Accepted,
    ContentMismatch,
    Busy,
    ProtocolError,
    Timeout,
    PeerClosed,
    StateInvalid,
    Unsupported,
    LocalStop
}

public enum NetplayJoinKind : byte
{
    Fresh,
    Reconnect
}

/// <summary>
/// Numbering starts at 1, so a zero byte, which is the enum's default value, matches no member.
/// </summary>
public enum NetplayControlMessageType : byte
{
    JoinRequest = 1,
    JoinResponse = 2,
    State = 3,
    StateAck = 4,
    Close = 5
}

/// <summary>
/// This also starts at 1, and codes 1 to 5 overlap the control message types, so the same byte
/// means different things in each enum.
/// </summary>
public enum NetplayMessageType : byte
{
    Hello = 1,
    HelloAck = 2,
    Input = 3,
    Hash = 4,
    Bye = 5,
    InputRequest = 6
}
