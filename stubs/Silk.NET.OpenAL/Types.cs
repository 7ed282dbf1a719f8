// Small replacement for the unserved Silk.NET.OpenAL package: the handle structs and enums of the
// system's OpenAL library that BraraTec.Audio uses, with OpenAL's own values.
namespace Silk.NET.OpenAL;

/// <summary>An opaque ALCdevice, used only as a pointer.</summary>
public struct Device
{
}

/// <summary>An opaque ALCcontext, used only as a pointer.</summary>
public struct Context
{
}

public enum ContextError
{
    NoError = 0,
    InvalidDevice = 0xA001,
    InvalidContext = 0xA002,
    InvalidEnum = 0xA003,
    InvalidValue = 0xA004,
    OutOfMemory = 0xA005,
}

public enum AudioError
{
    NoError = 0,
    InvalidName = 0xA001,
    InvalidEnum = 0xA002,
    InvalidValue = 0xA003,
    IllegalCommand = 0xA004,
    OutOfMemory = 0xA005,
}

public enum SourceFloat
{
    Gain = 0x100A,
}

public enum GetSourceInteger
{
    SourceState = 0x1010,
    BuffersProcessed = 0x1016,
}

public enum SourceState
{
    Playing = 0x1012,
}

public enum BufferFormat
{
    Stereo16 = 0x1103,
}
