/*
 * Helpers for data read from an NFC device: an id as hyphen-separated hex pairs, a three-byte
 * little-endian time, hundredths of a second formatted as hh:mm:ss.cc with two fraction digits,
 * and a table of mode names by number.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;


namespace Viipar
{
    public static class Common
    {
        public static string NFCId(byte[] nfcid)
        {
            return BitConverter.ToString(nfcid);
        }

        internal static int NfcTime(byte[] nfctime)
        {
            // Reads the first three bytes with the least significant first, so {0x10, 0x27, 0x00}
            // gives 10000. An array shorter than three bytes throws.
            return 256 * 256 * nfctime[2] + 256 * nfctime[1] + nfctime[0];
        }

        /// <summary>
        /// The input is in hundredths of a second: 360000 per hour, so 370050 gives
        /// "01:00:10.50".
        /// </summary>
        internal static string TimeInString(int hundredths)
        {
            int h = hundredths / 360000;
            int h1 = hundredths - (h * 360000);
            int m = h1 / 6000;
            int m1 = h1 - (m * 6000);
            int s = m1 / 100;
            int s1 = m1 - (s * 100);
            return String.Format("{0,2:D2}:{1,2:D2}:{2,2:D2}.{3,2:D2}", h, m, s, s1);
        }

        public static Dictionary<int, string> ViiparModes =
            new Dictionary<int, string>
            {
                { 0, "demo" },
                { 1, "fix TC" },
                { 2, "seq TC" },
                { 3, "readout all" },
                { 4, "read control" },
                { 5, "clear" }
        };
    }
}
