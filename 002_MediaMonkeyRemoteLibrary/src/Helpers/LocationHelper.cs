/*
 * Returns the 32-bit Program Files folder. A 64-bit process, or a 32-bit process on 64-bit Windows
 * (PROCESSOR_ARCHITEW6432 set), gets ProgramFiles(x86); otherwise it gets ProgramFiles.
 */
using System;

namespace MediaMonkey_Remote_Library.Helpers
{
    public static class LocationHelper
    {
        public static string ProgramFilesx86
        {
            get
            {
                if (8 == IntPtr.Size
                    || (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }

                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }
    }
}
