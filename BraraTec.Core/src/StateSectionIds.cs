/*
 * Assigns the numeric Id of each state section and maps an Id to a display name for messages.
 */
namespace BraraTec.Core;

public static class StateSectionIds
{
    public const uint Cpu = 1;
    public const uint Memory = 2;
    public const uint Madam = 3;
    public const uint Clio = 4;
    public const uint Dsp = 5;
    public const uint Sport = 6;
    public const uint Vdlp = 7;
    public const uint Xbus = 8;
    public const uint Cdrom = 9;
    public const uint Quartz = 10;
    public const uint Machine = 11;
    public const uint Options = 12;
    public const uint RetroAchievements = 13;

    /// <summary>
    /// Any other Id, including 0 and 14, maps to Unknown; StateWriter.WriteSection never writes Id
    /// 0 because it rejects it.
    /// </summary>
    public static string GetName(uint id) => id switch
    {
        Cpu => "CPU",
        Memory => "Memory",
        Madam => "MADAM",
        Clio => "CLIO",
        Dsp => "DSP",
        Sport => "SPORT",
        Vdlp => "VDLP",
        Xbus => "XBUS",
        Cdrom => "CD-ROM",
        Quartz => "Quartz",
        Machine => "Machine",
        Options => "Options",
        RetroAchievements => "RetroAchievements",
        _ => "Unknown",
    };
}
