/*
 * Converts between times in hundredths of a second and their text forms, and packs a status with a
 * time into one integer. A result value is the status index times STATUSKOEF plus the run time:
 * value / STATUSKOEF picks the name in STATUSNAME, value % STATUSKOEF gives the time, and a
 * negative value means no time. IntResToHMS and StrHMSToResInt are near inverses, including the
 * placeholders for a missing time. FixTime moves clock readings past midnight or out of 12-hour
 * mode relative to a start time, and the other helpers split '|' sub-fields and map punch status
 * to and from characters.
 */
using System;

namespace SPORTidentComponent
{
    public class SPORTidentCommon
    {
        public const byte STATUS_OK = 0;
        public const byte STATUS_DNF = 3;
        public const byte STATUS_MP = 4;
        public const int NOTIME = -1;
        /// <summary>
        /// One hour in hundredths of a second, 360000.
        /// </summary>
        public const int ONEHOUR = 60 * 60 * 100;
        public const int NOSTATUS = 9;
        public const int FCONTROL = 1025; // 0x401

        // Max race time factor
        public const int STATUSKOEF = 100000000;

        /// <summary>
        /// Indexed by the status part of a result value. StatusFromStr returns positions in this
        /// array, so its order fixes the stored status codes.
        /// </summary>
        private static readonly string[] STATUSNAME = { "C", "-", "OOB", "DNF", "MP", "OT", "DQ", "DNS", "NC", "NA", "**:**:**" };

        public enum SimeControlStatus { ok, nc, mp }
        /// <summary>
        /// Chooses the placeholder IntResToHMS prints for a negative time. StrHMSToResInt reads all
        /// four back as -1.
        /// </summary>
        public enum SimeFileNoTimeFormat { txt, missing, manual, notime }

        public static string IntResToMS(int runTime)
        {
            // Convert time in 10/100 second to mm:ss string
            if (runTime < 0)
                return "-";
            // Minutes are not folded into hours: 123456 gives 20:34.56, 120000 gives 20:00 with no
            // fraction, and two hours give 120:00.
            if (runTime < STATUSKOEF)
            {
                int t = runTime % STATUSKOEF;
                int min = t / 6000;
                int t1 = t - min * 6000;
                int sec = t1 / 100;
                int tsec = t1 - sec * 100;

                string subsecs = "";
                if (tsec > 0)
                    subsecs = string.Format(".{0,1:D2}", tsec);

                return string.Format("{0,2:D2}:{1,2:D2}{2}", min, sec, subsecs);
            }
            else
                return STATUSNAME[runTime / STATUSKOEF];
        }
        /// <summary>
        /// With sec10, nonzero hundredths print as two digits, so 123456 gives "00:20:34.56" and
        /// 123405 gives "00:20:34.05"; zero prints as ".0".
        /// </summary>
        public static string IntResToHMS(int resInt, bool sec10 = true, SimeFileNoTimeFormat noTimeString = SimeFileNoTimeFormat.txt)
        {
            // Convert time in 10/100 second to hh24:mm:ss  or hh:mm:ss.s string
            if (resInt < 0)
            {
                switch (noTimeString)
                {
                    case SimeFileNoTimeFormat.manual: return "**:**:**";
                    case SimeFileNoTimeFormat.missing: return "??:??:??";
                    case SimeFileNoTimeFormat.notime: return "--:--:--";
                    default: return "-";
                }
            }

            if (resInt < STATUSKOEF)
            {
                int t = resInt % STATUSKOEF;
                // For 372350: hour 1, remainder 12350, min 2, remainder 350, sec 3 and tsec 50,
                // giving 01:02:03.50.
                int hour = t / ONEHOUR;
                int t1 = t - hour * ONEHOUR;
                int min = t1 / 6000;
                int t2 = t1 - min * 6000;
                int sec = t2 / 100;
                int tsec = t2 - sec * 100;

                if (sec10)
                    return string.Format("{0,2:D2}:{1,2:D2}:{2,2:D2}.{3:00;;0}", hour, min, sec, tsec);
                else
                    return string.Format("{0,2:D2}:{1,2:D2}:{2,2:D2}", hour, min, sec);
            }
            else
                return STATUSNAME[resInt / STATUSKOEF];
        }

        public static void SplitResult(int resInt, bool sec10, out string raceTime, out string status)
        {
            // Convert time in 10/100 second to hh24:mm:ss  or hh:mm:ss.s string
            if (resInt < 0)
            {
                status = "-";
                raceTime = "??:??:??";
                return;
            }

            // Unlike IntResToHMS, this keeps the time of a status-coded value: 400123456 gives
            // 00:20:34.56 and the name at index 4.
            int t = resInt % STATUSKOEF;
            int hour = t / ONEHOUR;
            int t1 = t - hour * ONEHOUR;
            int min = t1 / 6000;
            int t2 = t1 - min * 6000;
            int sec = t2 / 100;
            int tsec = t2 - sec * 100;

            if (sec10)
                raceTime = string.Format("{0,2:D2}:{1,2:D2}:{2,2:D2}.{3:00;;0}", hour, min, sec, tsec);
            else
                raceTime = string.Format("{0,2:D2}:{1,2:D2}:{2,2:D2}", hour, min, sec);

            status = STATUSNAME[resInt / STATUSKOEF];
        }

        public static int StrHMSToResInt(string strTime)
        {
            // Null, empty and every placeholder that IntResToHMS prints map back to -1.
            if ((strTime == null) || (strTime == "**:**:**") || (strTime == "??:??:??") || (strTime == "--:--:--") || (strTime == "-") || (strTime == ""))
                return -1;

            int hour = 0;
            int min = 0;
            int sec = 0;
            int tsec = 0;

            try
            {
                string[] items1 = strTime.Split(':');
                // Fewer than three ':' parts give 0. A one-digit fraction counts as tenths, so
                // 1:02:03.5 gives 372350. A non-numeric part throws and keeps the parts read
                // before it.
                if (items1.Length > 2)
                {
                    hour = Convert.ToInt16(items1[0]);
                    min = Convert.ToInt16(items1[1]);
                    string[] items2 = items1[2].Split('.');
                    sec = Convert.ToInt16(items2[0]);
                    if (items2.Length == 2)
                    {
                        tsec = Convert.ToInt16(items2[1]);
                        if (items2[1].Length == 1)
                            tsec *= 10;
                    }
                }
            }
            catch (Exception)
            {
            }

            return (hour * 3600 + min * 60 + sec) * 100 + tsec;
        }

        public static int FixTime(int raceStartTime, bool is12hFormat, int timeToFix)
        {
            // Correct control time - process midnight transition and 12h/24h clock
            if (raceStartTime == NOTIME || timeToFix == NOTIME || timeToFix > STATUSKOEF)
                return timeToFix; // can't fix

            if (!is12hFormat)
            {
                // round 24 clock - day transition
                if (raceStartTime > timeToFix)
                    timeToFix += 24 * 3600 * 100;
            }
            else
            { // SI Config+ 12h clock mode
                // When the start is after 12:00, a reading of 0 becomes 24:00. Readings no earlier
                // than the start minus 12 hours gain 12 hours, and earlier ones gain 24: with a
                // start of 13:00, 01:30 becomes 13:30 and 00:30 becomes 24:30.
                if (raceStartTime <= 12 * 3600 * 100)
                { // Check start time: if it is 0:00-11:59, then controls between 0:00-11:59 are in pm, shift them 12 hours forwards
                    if (raceStartTime > timeToFix)
                        timeToFix += 12 * 3600 * 100;
                }
                else
                { // Runner starts before 12:00, times between 0:00 and 11:59 are am, so nothing should be changed before 12:00
                  // and timeToFix must be shifted 12 hours forward if it is less than 11:59.
                  // t == 0 means no time or time 0:00
                    if (timeToFix == 0) // Most probable 12.00.00 pm time
                        timeToFix = 24 * 3600 * 100;
                    else if (timeToFix >= raceStartTime - 12 * 3600 * 100)
                        timeToFix += 12 * 3600 * 100;
                    else
                        timeToFix += 24 * 3600 * 100;
                }
            }

            return timeToFix;
        }

        public static int StatusFromStr(string status)
        {
            // Uses an exact, case-sensitive match; an unknown or null name gives NOSTATUS.
            int result = Array.FindIndex(STATUSNAME, 0, f => f.Equals(status));
            if (result == -1)
                return NOSTATUS;
            else
                return result;
        }

        /// <summary>
        /// Time 123456 with status 4 gives 400123456. A negative time keeps only the status part,
        /// so status 0 with no time gives 0, the same as a zero time.
        /// </summary>
        public static int GetRaceResult(int time, int status)
        {
            // Combine integer race time and status into one result value
            if (time > -1)
                return time + status * STATUSKOEF;
            else
                return status * STATUSKOEF;
        }

        /// <summary>
        /// Text before '|' becomes the bib, or 0 when it is not an integer, and text after it
        /// becomes the code: "12|AB" gives 12 and "AB". A '|' as the first character leaves the
        /// code empty.
        /// </summary>
        public static void SplitNumber(string sNumber, out int bibNumber, out string codeNumber)
        {
            codeNumber = "";
            bibNumber = 0;
            string[] items = sNumber.Trim().Split('|');
            int.TryParse(items[0], out bibNumber);
            if ((sNumber.IndexOf('|') > 0) && (items.Length > 1))
                codeNumber = items[1];
        }

        /// <summary>
        /// Trims the field, takes the text before the first '|' as the club and the text after it
        /// as the country. With no '|', the country is empty.
        /// </summary>
        public static void SplitClubCountry(string clubCountry, out string club, out string country)
        {
            string[] items = clubCountry.Trim().Split('|');
            club = items[0];
            country = "";
            if (items.Length > 1)
                country = items[1];
        }

        /// <summary>
        /// Inverse of StrToStatus. nc becomes "?", which StrToStatus reads back as nc, as it does
        /// any unknown string.
        /// </summary>
        public static string ConvertStatusToStr(SimeControlStatus status)
        {
            switch (status)
            {
                case SimeControlStatus.ok: return "+";
                case SimeControlStatus.mp: return "-";
                default: return "?";
            }
        }
        public static SimeControlStatus StrToStatus(string status)
        {
            switch (status)
            {
                case "+": return SimeControlStatus.ok;
                case "-": return SimeControlStatus.mp;
                default: return SimeControlStatus.nc;
            }
        }
    }

}
