/*
 * Holds one runner's entry and reads or writes it as a semicolon-separated line: bib with optional
 * |db, chip, first name, last name, club, class, start time and birthday. Times are hundredths of
 * a second, with NOTIME for none, and are converted through SPORTidentCommon. SimeResults uses
 * this type for the runner half of a result line.
 */
using System;
using System.Text.Json.Serialization;

namespace SPORTidentComponent.Models
{
    public class SimeRunnerRecord
    {
        private int _number;
        private string _dbNumber;
        private string _chipNumber;
        private string _firstName;
        private string _lastName;
        private string _clubName;
        private string _countryName;
        private string _raceClass;
        private DateTime _birthday;
        private int _startTime;

        private const char SIME_DEL = ';';
        public int Number { get { return _number; } set { _number = value; } }
        /// <summary>
        /// Optional field. Alphanumeric (up to 39 characters)
        /// </summary>

        public string DbNumber { get { return _dbNumber; } set { _dbNumber = value; } }
        /// <summary>
        /// The setter stores the value in upper case.
        /// </summary>
        public string ChipNumber { get { return _chipNumber; } set { _chipNumber = value.ToUpper(); } }
        public string FirstName { get { return _firstName; } set { _firstName = value; } }
        public string LastName { get { return _lastName; } set { _lastName = value; } }
        public string ClubName { get { return _clubName; } set { _clubName = value; } }
        public string? CountryName { get { return _countryName; } set { _countryName = value; } }
        public string RaceClass { get { return _raceClass; } set { _raceClass = value; } }
        public DateTime Birthday { get { return _birthday; } set { _birthday = value; } }
        /// <summary>
        /// Race Start time in 10|100 second;
        /// </summary>
        public int StartTime { get { return _startTime; } set { _startTime = value; } }
        /// <summary>
        /// Left out of JSON. It formats StartTime without subseconds and with "-" for none. Its
        /// setter parses through StrHMSToResInt, so placeholders such as ??:??:?? store -1.
        /// </summary>
        [JsonIgnore]
        public string StartTimeFormated { get { return SPORTidentCommon.IntResToHMS(_startTime, false, SPORTidentCommon.SimeFileNoTimeFormat.txt); } set { StartTime = SPORTidentCommon.StrHMSToResInt(value); } }

        public SimeRunnerRecord() { }

        /// <summary>
        /// Needs at least four fields; with fewer, nothing is set and StartTime stays 0 rather than
        /// NOTIME. Chip and names are trimmed, but club and class are kept as written, so a
        /// club|country field stays whole in ClubName. An exception, such as an unparsable date in
        /// Convert.ToDateTime, ends parsing silently and keeps what was already set.
        /// </summary>
        public SimeRunnerRecord(string simeLine)     // initialize from a simestring
        {
            try
            {
                string[] items = simeLine.Split(SIME_DEL);
                if (items.Length > 3)
                {
                    // Set first so that an exception before the start field leaves NOTIME instead
                    // of 0.
                    StartTime = SPORTidentCommon.NOTIME;
                    SPORTidentCommon.SplitNumber(items[0], out int bibNumber, out string dbNumber);
                    Number = bibNumber;
                    DbNumber = dbNumber;
                    ChipNumber = items[1].Trim().ToUpper();
                    FirstName = items[2].Trim();
                    LastName = items[3].Trim();

                    ClubName = items.Length <= 4 ? "" : items[4];
                    RaceClass = items.Length <= 5 ? "" : items[5];
                    // A missing or empty start gives NOTIME. A missing or empty birthday gives
                    // DateTime.MinValue, which ToSimeString treats as no birthday.
                    StartTime = items.Length <= 6 ? SPORTidentCommon.NOTIME : string.IsNullOrEmpty(items[6]) ? SPORTidentCommon.NOTIME : SPORTidentCommon.StrHMSToResInt(items[6]);
                    Birthday = items.Length <= 7 ? DateTime.MinValue : string.IsNullOrEmpty(items[7]) ? DateTime.MinValue : Convert.ToDateTime(items[7]);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Extended format appends '|' with DbNumber and CountryName even when they are empty, and
        /// keeps subseconds in the start time. The start is written only when it is not NOTIME.
        /// When only a birthday is present, an empty field keeps the birthday eighth; with neither,
        /// the line ends after the class delimiter.
        /// </summary>
        public string ToSimeString(bool extendedFormat = false)
        {
            string result = "";
            try
            {
                // bib number;
                result += Number.ToString();
                if (extendedFormat)
                    result += '|' + DbNumber;
                result += SIME_DEL;
                // chip number;
                result += ChipNumber;
                result += SIME_DEL;
                // first name;
                result += FirstName;
                result += SIME_DEL;
                // last name;
                result += LastName;
                result += SIME_DEL;
                // club name; || country name
                result += ClubName;
                if (extendedFormat)
                    result += '|' + CountryName;
                result += SIME_DEL;
                // class name;
                result += RaceClass;
                result += SIME_DEL;
                // start time or earlier punch;
                if (StartTime != SPORTidentCommon.NOTIME)
                    result += SPORTidentCommon.IntResToHMS(StartTime, extendedFormat) + SIME_DEL;
                // birtday (yyyy-MM-dd)
                if (Birthday != DateTime.MinValue)
                {
                    if (StartTime == SPORTidentCommon.NOTIME)
                        result += SIME_DEL;
                    result += Birthday.ToString("yyyy-MM-dd");
                }

            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
