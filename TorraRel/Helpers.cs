/*
 * Shared utilities: the per-user data folder, a local network check, JSON conversion used for the
 * cached files, and formatting of sizes and times for display.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;

namespace TorraRel
{
    public static class Helpers
    {
        public static string CommonAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\lorveRix"; }
        }

        public static bool IsConnectedToInternet()
        {
            // Counts as online only if some interface is up, is neither loopback nor tunnel and
            // has a gateway; no server is contacted.
            return NetworkInterface.GetIsNetworkAvailable() && NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && n.GetIPProperties().GatewayAddresses.Any());
        }

        public static byte[] ObjectToByteArray(object obj)
        {
            using (var stream = new MemoryStream())
            {
                // Uses the object's runtime type, so reading back needs that same type.
                new DataContractJsonSerializer(obj.GetType()).WriteObject(stream, obj);
                return stream.ToArray();
            }
        }

        public static T ByteArrayToObject<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public static string ToFileSize(long filesize)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = filesize;
            int unit = 0;
            // Divides by 1024 until below 1024 or at TB: 1572864 becomes 1536, then 1.5, printing
            // "1.5 MB"; 1024 prints "1 KB" because "0.#" drops a zero fraction.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        public static string ToTime(double seconds)
        {
            // Negative input, such as the -1 sent for an unknown download length, clamps to
            // 00:00:00; hours are total hours, so 90000 gives 25:00:00.
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return string.Format("{0:00}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
        }
    }
}
