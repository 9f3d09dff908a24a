/*
 * Derives a 64-character hex ID from the SHA-256 of machine name, processor count, OS platform and
 * bitness, joined by "|". Two machines that agree on all four get the same ID.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TorraRel
{
    public static class SystemInfoProvider
    {
        public static string GenerateUniqueHardwareID()
        {
            var machine = string.Join("|", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion.Platform, Environment.Is64BitOperatingSystem);
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(machine))).Replace("-", "");
            }
        }
    }
}
