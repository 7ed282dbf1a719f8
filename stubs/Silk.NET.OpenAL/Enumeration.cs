// Small replacement for the unserved Silk.NET.OpenAL package: the ALC_ENUMERATION_EXT and
// ALC_ENUMERATE_ALL_EXT device lists of the system's libopenal, read from their
// double-NUL-terminated string lists.
using System.Runtime.InteropServices;

namespace Silk.NET.OpenAL.Extensions.Enumeration
{
    public enum GetEnumerationContextStringList
    {
        DeviceSpecifiers = 0x1005,
    }

    public sealed unsafe class Enumeration
    {
        private readonly Device* _device;

        internal Enumeration(Device* device)
        {
            _device = device;
        }

        public IEnumerable<string> GetStringList(GetEnumerationContextStringList param) => StringList.Read(_device, (int)param);
    }
}

namespace Silk.NET.OpenAL.Extensions.EnumerateAll
{
    public enum GetEnumerateAllContextStringList
    {
        AllDevicesSpecifier = 0x1013,
    }

    public sealed unsafe class EnumerateAll
    {
        private readonly Device* _device;

        internal EnumerateAll(Device* device)
        {
            _device = device;
        }

        public IEnumerable<string> GetStringList(GetEnumerateAllContextStringList param) => StringList.Read(_device, (int)param);
    }
}

namespace Silk.NET.OpenAL
{
    internal static unsafe class StringList
    {
        internal static List<string> Read(Device* device, int param)
        {
            var names = new List<string>();
            byte* item = Native.alcGetString(device, param);
            // The list ends with an empty string: two NULs in a row.
            while (item != null && *item != 0)
            {
                int length = 0;
                while (item[length] != 0)
                {
                    length++;
                }

                names.Add(Marshal.PtrToStringUTF8((IntPtr)item, length));
                item += length + 1;
            }

            return names;
        }
    }
}
