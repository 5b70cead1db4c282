using System;
using System.Net;

namespace sdiscover
{
    /// <summary>
    /// Dotted IPv4 address checks used by the scan and the merge.
    /// </summary>
    public class IPCompare
    {
        /// <summary>
        /// True for four dot-separated numbers of 0 to 255, such as "10.1.1.5".
        /// </summary>
        public static bool IsValidIp(string ip)
        {
            string[] parts = ip.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            foreach (string part in parts)
            {
                byte b;
                if (!byte.TryParse(part, System.Globalization.NumberStyles.None, null, out b))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when address a comes after address b.
        /// </summary>
        public static bool IsGreater(string a, string b)
        {
            return ToNumber(a) > ToNumber(b);
        }

        private static long ToNumber(string ip)
        {
            byte[] bytes = IPAddress.Parse(ip).GetAddressBytes();
            return ((long)bytes[0] << 24) + (bytes[1] << 16) + (bytes[2] << 8) + bytes[3];
        }
    }
}
