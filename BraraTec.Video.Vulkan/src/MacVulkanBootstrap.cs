/*
 * On macOS, when MoltenVK_icd.json sits in the app base directory, points the Vulkan loader's
 * driver-manifest variables at it through libc setenv; otherwise the environment is left
 * unchanged.
 */
using System.Runtime.InteropServices;

namespace BraraTec.Video.Vulkan;

internal static class MacVulkanBootstrap
{
    [DllImport("libc", EntryPoint = "setenv", SetLastError = true)]
    private static extern int SetUnixEnvironment(string name, string value, int overwrite);

    internal static void Initialize()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        string manifestPath = Path.Combine(AppContext.BaseDirectory, "MoltenVK_icd.json");
        if (!File.Exists(manifestPath))
        {
            return;
        }

        // Sets both the older and newer loader variable names and overwrites any existing values;
        // setenv results are discarded, so a failure goes unnoticed.
        _ = SetUnixEnvironment("VK_ICD_FILENAMES", manifestPath, overwrite: 1);
        _ = SetUnixEnvironment("VK_DRIVER_FILES", manifestPath, overwrite: 1);
    }
}
