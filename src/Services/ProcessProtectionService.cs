using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace FastShellNative.Services;

public static class ProcessProtectionService
{
    private const uint DACL_SECURITY_INFORMATION = 0x4;
    // Everyone is denied PROCESS_TERMINATE (0x1); SYSTEM and interactive users keep every other right.
    private const string Sddl = "D:(D;;0x1;;;WD)(A;;0x1FFFFF;;;SY)(A;;0x1FFFFF;;;IU)";

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetKernelObjectSecurity(IntPtr handle, uint securityInformation, byte[] descriptor);

    public static void Protect()
    {
        try
        {
            var descriptor = new RawSecurityDescriptor(Sddl);
            var binary = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binary, 0);
            if (!SetKernelObjectSecurity(GetCurrentProcess(), DACL_SECURITY_INFORMATION, binary))
                Logger.Log($"ProcessProtectionService.Protect: error {Marshal.GetLastWin32Error()}");
        }
        catch (Exception ex) { Logger.Log($"ProcessProtectionService.Protect: {ex.Message}"); }
    }
}
