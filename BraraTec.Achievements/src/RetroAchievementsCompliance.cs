/*
 * Supplies the client's default User-Agent string and a hardcore-approval flag, which always
 * evaluates false.
 */
namespace BraraTec.Achievements;

public static class RetroAchievementsCompliance
{
    public static bool HardcoreApproved => IsHardcoreApproved();

    public static string UserAgent => "5DO/1.21.3";

    private static bool IsHardcoreApproved()
    {
        return false;
    }
}
