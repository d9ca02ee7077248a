using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalsaRio.Desktop
{
    internal static class MachineIdentity
    {
        public static string Key()
        {
            // The 64-bit view is forced so a 32-bit process reads the real key instead of the
            // WOW6432Node redirect, where MachineGuid may be absent.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var cryptography = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                var raw = cryptography?.GetValue("MachineGuid") as string ?? "";
                if (!Guid.TryParse(raw, out var machineGuid))
                    throw new IOException("Identità Windows del computer non disponibile.");

                using (var sha256 = SHA256.Create())
                    return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes("DalsaRio/device/v1/" + machineGuid.ToString("D")))).Replace("-", "");
            }
        }
    }
}
