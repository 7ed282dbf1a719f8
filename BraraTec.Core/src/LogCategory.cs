/*
 * Flag enumeration of log categories with one bit each from 0 to 31, combined with | and tested
 * with &; None selects nothing.
 */
namespace BraraTec.Core;

[Flags]
public enum LogCategory
{
    None = 0,
    Cpu = 1 << 0,
    Memory = 1 << 1,
    Madam = 1 << 2,
    Clio = 1 << 3,
    Dsp = 1 << 4,
    Sport = 1 << 5,
    Video = 1 << 6,
    Xbus = 1 << 7,
    Cdrom = 1 << 8,
    Storage = 1 << 9,
    Audio = 1 << 10,
    Input = 1 << 11,
    Machine = 1 << 12,
    Host = 1 << 13,
    State = 1 << 14,
    Diagnostics = 1 << 15,
    Renderer = 1 << 16,
    Fs = 1 << 17,
    Frontend = 1 << 18,
    Save = 1 << 19,
    Process = 1 << 20,
    ConfigurationStorage = 1 << 21,
    LifecycleNoScreenshot = 1 << 22,
    Ui = 1 << 23,
    System = 1 << 24,
    HostPresentation = 1 << 25,
    Emulation = 1 << 26,
    Donations = 1 << 27,
    Session = 1 << 28,
    Perf = 1 << 29,
    HostEmulation = 1 << 30,
    /// <summary>
    /// 1 &lt;&lt; 31 on an int is int.MinValue, so this member is negative, which matters for
    /// numeric comparisons but not for bit tests.
    /// </summary>
    EmulatorCore = 1 << 31,
    /// <summary>
    /// All covers bits 0 to 31, every bit of the enum's int.
    /// </summary>
    All = ~0,
}
