/*
 * Reads and writes one semicolon-separated result line. SimeResults pairs a SimeRunnerRecord with
 * a RaceResult: the string constructor splits a line into both, and ToSimeString writes the same
 * field order back. Times are hundredths of a second, with -1 for none, and are converted through
 * SPORTidentCommon. ResultTime packs a status index times STATUSKOEF together with the run time,
 * so one integer carries both. A line written by ToSimeString ends with a delimiter after the
 * finish, and the constructor allows for this when it finds the finish and counts punches.
 */
using System;
using System.Collections.Generic;

namespace SPORTidentComponent.Models
{
    /// <summary>
    /// One control punch. ControlCode -1, status nc and PunchTime -1 stand for a punch with no
    /// code, no check and no time.
    /// </summary>
    public class SimeTimeControl
    {
        private int seqNumber;
        public int SeqNumber { get { return seqNumber; } set { seqNumber = value; } }
        private int controlCode = -1;
        public int ControlCode { get { return controlCode; } set { controlCode = value; } }
        private SPORTidentCommon.SimeControlStatus controlStatus = SPORTidentCommon.SimeControlStatus.nc;
        public SPORTidentCommon.SimeControlStatus ControlStatus { get { return controlStatus; } set { controlStatus = value; } }
        private int punchTime = -1;
        public int PunchTime { get { return punchTime; } set { punchTime = value; } }
    }

    /// <summary>
    /// Times are hundredths of a second, with -1 meaning none. ResultTime comes from GetRaceResult,
    /// so a run of 123456 with status index 4 is stored as 400123456.
    /// </summary>
    public class RaceResult
    {
        private int startTime = -1;
        public int StartTime { get { return startTime; } set { startTime = value; } }
        private int finishTime = -1;
        public int FinishTime { get { return finishTime; } set { finishTime = value; } }
        private int points;
        public int Points { get { return points; } set { points = value; } }
        private int resultTime = -1;
        public int ResultTime { get { return resultTime; } set { resultTime = value; } }
        private int controls;
        public int Controls { get { return controls; } set { controls = value; } }
        private List<SimeTimeControl> punches = new List<SimeTimeControl>();
        public List<SimeTimeControl> Punches { get { return punches; } set { punches = value; } }
        /// <summary>
        /// Uses the txt placeholder, so a negative ResultTime shows as "-". A value at or above
        /// STATUSKOEF shows only its status name, without the time.
        /// </summary>
        public string GetResult { get { return SPORTidentCommon.IntResToHMS(resultTime, true, SPORTidentCommon.SimeFileNoTimeFormat.txt); } }
    }

    public class SimeResults : IComparable<SimeResults>
    {
        private const char SIME_DEL = ';';
        private SimeRunnerRecord runner;
        public SimeRunnerRecord Runner { get { return runner; } set { runner = value; } }
        private RaceResult result;
        public RaceResult Result { get { return result; } set { result = value; } }

        public SimeResults(SimeRunnerRecord simeRunner, RaceResult raceResult)
        {
            this.Runner = simeRunner;
            this.Result = raceResult;
        }

        /// <summary>
        /// Fields are: 0 bib with optional |db, 1 chip, 2 first name, 3 last name, 4 club with
        /// optional |country, 5 class, 6 run time, 7 status name, 8 points and 9 start, then
        /// control;status;time triples, with the finish last. A line of ten characters or less, or
        /// with fewer than eleven fields, leaves Runner and Result at their defaults. An exception
        /// ends parsing silently, and fields set before it are kept.
        /// </summary>
        public SimeResults(string simeLine)    // initialize from a simestring
        {
            Runner = new SimeRunnerRecord();
            Result = new RaceResult();
            try
            {
                int bibNumber = 0;
                string dbNumber = string.Empty;
                string club = string.Empty;
                string country = string.Empty;

                if (simeLine.Length > 10)
                {
                    string[] items = simeLine.Split(SIME_DEL);
                    if (items.Length > 10)
                    {
                        SPORTidentCommon.SplitNumber(items[0], out bibNumber, out dbNumber);
                        Runner.Number = bibNumber;
                        Runner.DbNumber = dbNumber;
                        Runner.ChipNumber = items[1];
                        Runner.FirstName = items[2];
                        Runner.LastName = items[3];
                        Runner.ClubName = items[4];
                        SPORTidentCommon.SplitClubCountry(items[4], out club, out country);
                        Runner.ClubName = club;
                        Runner.CountryName = country;
                        Runner.RaceClass = items[5];
                        int time = SPORTidentCommon.StrHMSToResInt(items[6]);
                        // An unknown status name gives NOSTATUS. With no run time, GetRaceResult
                        // keeps only the status part, so status index 0 with no time gives 0.
                        int status = SPORTidentCommon.StatusFromStr(items[7]);
                        Result.ResultTime = SPORTidentCommon.GetRaceResult(time, status);
                        // Convert.ToInt16 throws on an empty or non-numeric field, which leaves
                        // start, finish and punches at their defaults.
                        Result.Points = Convert.ToInt16(items[8]);
                        Result.StartTime = SPORTidentCommon.StrHMSToResInt(items[9]);
                        // The finish is the last field, or the one before it when the line ends
                        // with a delimiter and so splits into a trailing empty item.
                        Result.FinishTime = SPORTidentCommon.StrHMSToResInt(items[items.Length - (simeLine.EndsWith(SIME_DEL) ? 2 : 1)]);
                        Result.Punches = new List<SimeTimeControl>();
                        // 14 fields give (14 - 11) / 3 = 1 punch at items 10 to 12; a trailing
                        // delimiter adds an empty item, which the division drops and the finish
                        // skips.
                        for (int i = 0; i < (items.Length - 11) / 3; i++)
                        {
                            // Sequence numbers start at 1. A bad control code throws and keeps the
                            // punches already added.
                            Result.Punches.Add(
                                new SimeTimeControl
                                {
                                    SeqNumber = i + 1,
                                    ControlCode = Convert.ToInt16(items[10 + i * 3]),
                                    ControlStatus = SPORTidentCommon.StrToStatus(items[11 + i * 3]),
                                    PunchTime = SPORTidentCommon.StrHMSToResInt(items[12 + i * 3])
                                });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the layout that the string constructor reads, and returns an empty string when
        /// Runner or Result is null. In extended format the db number and country follow a '|' only
        /// when they are non-empty. Every field, the finish included, ends with a delimiter.
        /// </summary>
        public string ToSimeString(SimeResultsFormat format, bool subSecs)
        {
            string result = string.Empty;
            if (Runner != null && Result != null)
            {
                // bib number;
                result += Runner.Number.ToString();

                //  [|db number]
                if ((format == SimeResultsFormat.extended) && !string.IsNullOrEmpty(Runner.DbNumber))
                {
                    result += '|' + Runner.DbNumber;
                }


                result += SIME_DEL;

                // chip number;
                result += Runner.ChipNumber;
                result += SIME_DEL;

                // first name;
                result += Runner.FirstName;
                result += SIME_DEL;

                // last name;
                result += Runner.LastName;
                result += SIME_DEL;

                // club or group name;
                result += Runner.ClubName;
                //  [|country name];
                if ((format == SimeResultsFormat.extended) && !string.IsNullOrEmpty(Runner.CountryName))
                {
                    result += '|' + Runner.CountryName;
                }

                result += SIME_DEL;

                // class name;
                result += Runner.RaceClass;
                result += SIME_DEL;

                // run time or status;
                SPORTidentCommon.SplitResult(Result.ResultTime, subSecs, out string raceTime, out string raceStatus);
                // SplitResult writes two fields: 400123456 gives 00:20:34.56 (with subSecs) and
                // the status name at index 4, while a negative ResultTime gives ??:??:?? and -.
                result += raceTime;
                result += SIME_DEL;
                result += raceStatus;
                result += SIME_DEL;

                // points;
                result += Result.Points.ToString();
                result += SIME_DEL;

                // start time;
                result += SPORTidentCommon.IntResToHMS(Result.StartTime, subSecs, SPORTidentCommon.SimeFileNoTimeFormat.missing);
                result += SIME_DEL;

                // punches: number;status;time;
                foreach (SimeTimeControl punch in Result.Punches)
                    if (punch.ControlCode != SPORTidentCommon.FCONTROL)
                    {
                        // Punches with code FCONTROL are skipped. Each remaining punch writes its
                        // code, then +, - or ?, then its time. The time keeps subseconds only in
                        // extended format, and a missing time is written as ??:??:??, which
                        // StrHMSToResInt reads back as -1.
                        result += punch.ControlCode.ToString();
                        result += SIME_DEL;
                        result += SPORTidentCommon.ConvertStatusToStr(punch.ControlStatus);
                        result += SIME_DEL;
                        result += SPORTidentCommon.IntResToHMS(
                            punch.PunchTime,
                            (format == SimeResultsFormat.extended) ? subSecs : false,
                            SPORTidentCommon.SimeFileNoTimeFormat.missing);
                        result += SIME_DEL;
                    }
                // end time;
                result += SPORTidentCommon.IntResToHMS(Result.FinishTime, subSecs, SPORTidentCommon.SimeFileNoTimeFormat.missing);
                result += SIME_DEL;
            }
            return result;
        }


        /// <summary>
        /// Within one class, orders by ResultTime, so status 0 results with times below STATUSKOEF
        /// come before any other status. Different classes are ordered by a culture-sensitive
        /// string comparison. A null other, a null Runner, or a null class on only one side
        /// compares as equal.
        /// </summary>
        public int CompareTo(SimeResults? other)
        {
            if (this == null || other == null)
                return 0;
            if (Runner == null || other.Runner == null)
                return 0;
            if (Runner.RaceClass == other.Runner.RaceClass)
                return this.Result.ResultTime.CompareTo(other.Result.ResultTime);

            if (Runner.RaceClass == null || other.Runner.RaceClass == null)
                return 0;

            return this.Runner.RaceClass.CompareTo(other.Runner.RaceClass);
        }
    }
}
