/*
 * Checks the SPORTidentComponent helpers against fixed values. Times are held as integer
 * hundredths of a second and turned into text and back. Result codes add a status offset to a
 * time. FixTime shifts punch times relative to a start. SimeResults and SimeRunnerRecord lines are
 * parsed, written and sorted. Each test stands alone and shares no state.
 */
using SPORTidentComponent;
using SPORTidentComponent.Models;

namespace Viipar.Tests;

public class LibraryTests
{
    [Fact]
    public void TimesConvertToText()
    {
        // 12345 hundredths is 123.45 s, so 2 min 3.45 s. Zero hundredths are left out, -1 gives a
        // dash, and 300012300 carries the DNF offset of 300000000, so only the status is printed.
        Assert.Equal("02:03.45", SPORTidentCommon.IntResToMS(12345));
        Assert.Equal("02:03", SPORTidentCommon.IntResToMS(12300));
        Assert.Equal("-", SPORTidentCommon.IntResToMS(-1));
        Assert.Equal("DNF", SPORTidentCommon.IntResToMS(300012300));

        Assert.Equal("00:20:34.56", SPORTidentCommon.IntResToHMS(123456));
        Assert.Equal("00:20:34.05", SPORTidentCommon.IntResToHMS(123405));
        // A fraction of whole tenths, 34.0 here, is printed with one digit and other fractions
        // with two; the false argument drops the fraction.
        Assert.Equal("00:20:34.0", SPORTidentCommon.IntResToHMS(123400));
        Assert.Equal("00:20:34", SPORTidentCommon.IntResToHMS(123456, false));
        Assert.Equal("-", SPORTidentCommon.IntResToHMS(-1));
        // For a missing time the third argument picks the placeholder; StrHMSToResInt reads each
        // of these back as -1.
        Assert.Equal("??:??:??", SPORTidentCommon.IntResToHMS(-1, true, SPORTidentCommon.SimeFileNoTimeFormat.missing));
        Assert.Equal("**:**:**", SPORTidentCommon.IntResToHMS(-1, true, SPORTidentCommon.SimeFileNoTimeFormat.manual));
        Assert.Equal("--:--:--", SPORTidentCommon.IntResToHMS(-1, true, SPORTidentCommon.SimeFileNoTimeFormat.notime));
        Assert.Equal("MP", SPORTidentCommon.IntResToHMS(400012300));

        // SplitResult removes the status offset: 300360000 is DNF plus 360000, one hour. The bool
        // chooses whether the fraction is kept, so 372350 loses its .5 when it is false.
        SPORTidentCommon.SplitResult(300360000, true, out string raceTime, out string status);
        Assert.Equal(("01:00:00.0", "DNF"), (raceTime, status));
        SPORTidentCommon.SplitResult(372350, false, out raceTime, out status);
        Assert.Equal(("01:02:03", "C"), (raceTime, status));
        SPORTidentCommon.SplitResult(372305, true, out raceTime, out status);
        Assert.Equal(("01:02:03.05", "C"), (raceTime, status));
        // -1 yields the missing-time placeholder with a dash as status.
        SPORTidentCommon.SplitResult(-1, true, out raceTime, out status);
        Assert.Equal(("??:??:??", "-"), (raceTime, status));
    }

    [Fact]
    public void TextConvertsToTimesAndResults()
    {
        // .5 is read as 50 hundredths, and 01:02:03 is 3600 + 120 + 3 = 3723 s, so 372300.
        Assert.Equal(372350, SPORTidentCommon.StrHMSToResInt("01:02:03.5"));
        Assert.Equal(372305, SPORTidentCommon.StrHMSToResInt("01:02:03.05"));
        Assert.Equal(372300, SPORTidentCommon.StrHMSToResInt("01:02:03"));
        // With a field that isn't a number, only the hour is counted and the 05 seconds are
        // dropped too; 12.5 without colons gives 0.
        Assert.Equal(360000, SPORTidentCommon.StrHMSToResInt("01:xx:05"));
        Assert.Equal(0, SPORTidentCommon.StrHMSToResInt("12.5"));
        foreach (string noTime in new[] { "**:**:**", "??:??:??", "--:--:--", "-", "" })
            Assert.Equal(-1, SPORTidentCommon.StrHMSToResInt(noTime));

        Assert.Equal(300012300, SPORTidentCommon.GetRaceResult(12300, SPORTidentCommon.StatusFromStr("DNF")));
        Assert.Equal(12300, SPORTidentCommon.GetRaceResult(12300, SPORTidentCommon.StatusFromStr("C")));
        // MP with no time gives the bare offset 400000000. Status names are matched
        // case-sensitively, so lower-case dnf gives NOSTATUS.
        Assert.Equal(400000000, SPORTidentCommon.GetRaceResult(-1, SPORTidentCommon.StatusFromStr("MP")));
        Assert.Equal(SPORTidentCommon.NOSTATUS, SPORTidentCommon.StatusFromStr("dnf"));
    }

    [Fact]
    public void FixTimeShiftsPunchesPastTheStart()
    {
        // A punch before the start moves a day later. With the flag true it is first tried 12
        // hours later, so 1h after a 10h start becomes 13h, and 0 after a 13h start, still early
        // at 12h, becomes 24h. A punch after the start, or a NOTIME start, leaves the punch
        // unchanged.
        const int hour = SPORTidentCommon.ONEHOUR;
        Assert.Equal(24 * hour + hour / 2, SPORTidentCommon.FixTime(23 * hour, false, hour / 2));
        Assert.Equal(23 * hour + hour / 2, SPORTidentCommon.FixTime(23 * hour, false, 23 * hour + hour / 2));
        Assert.Equal(13 * hour, SPORTidentCommon.FixTime(10 * hour, true, hour));
        Assert.Equal(11 * hour, SPORTidentCommon.FixTime(10 * hour, true, 11 * hour));
        Assert.Equal(24 * hour, SPORTidentCommon.FixTime(13 * hour, true, 0));
        Assert.Equal(14 * hour, SPORTidentCommon.FixTime(13 * hour, true, 2 * hour));
        Assert.Equal(24 * hour + hour / 2, SPORTidentCommon.FixTime(13 * hour, true, hour / 2));
        Assert.Equal(hour, SPORTidentCommon.FixTime(SPORTidentCommon.NOTIME, false, hour));
    }

    [Fact]
    public void SimeResultsReadWriteAndSort()
    {
        // In the first field and in the club field, a bar splits off the database number and the
        // country. The 31;+;10:12:04.0 triple is one punch: control code, status and time.
        const string line = "12|A7;0;Mari;Maasikas;OK Ilves|EST;M21;00:25:31.0;C;0;10:00:00.0;31;+;10:12:04.0;10:25:31.0";
        var res = new SimeResults(line);
        Assert.Equal((12, "A7", "OK Ilves", "EST"), (res.Runner.Number, res.Runner.DbNumber, res.Runner.ClubName, res.Runner.CountryName));
        Assert.Equal((153100, 3600000, 3753100), (res.Result.ResultTime, res.Result.StartTime, res.Result.FinishTime));
        var punch = Assert.Single(res.Result.Punches);
        Assert.Equal((31, SPORTidentCommon.SimeControlStatus.ok, 3672400), (punch.ControlCode, punch.ControlStatus, punch.PunchTime));
        // The extended format with true writes the line back unchanged plus a trailing semicolon,
        // and a line that already ends in one reads the same. The standard format with false drops
        // both bar parts and every fraction.
        Assert.Equal(line + ";", res.ToSimeString(SimeResultsFormat.extended, true));
        Assert.Equal("12;0;Mari;Maasikas;OK Ilves;M21;00:25:31;C;0;10:00:00;31;+;10:12:04;10:25:31;", res.ToSimeString(SimeResultsFormat.standard, false));
        Assert.Equal(line + ";", new SimeResults(line + ";").ToSimeString(SimeResultsFormat.extended, true));

        var list = new List<SimeResults>
        {
            new("1;0;A;A;;W21;00:30:00.0;C;0;10:00:00.0;10:30:00.0"),
            new("2;0;B;B;;W21;00:00:00.0;DNF;0;10:00:00.0;10:10:00.0"),
            new("3;0;C;C;;M21;00:40:00.0;C;0;10:00:00.0;10:40:00.0"),
            new("4;0;D;D;;W21;00:20:00.0;C;0;10:00:00.0;10:20:00.0"),
        };
        // The expected order puts M21 before W21, faster times first within a class, and the DNF
        // result after them.
        list.Sort();
        Assert.Equal(new[] { 3, 4, 1, 2 }, list.Select(r => r.Runner.Number));
    }

    [Fact]
    public void RunnerRecordReadAndWritten()
    {
        // A short line leaves club and class empty, the start NOTIME and the birthday
        // DateTime.MinValue. The chip number is upper-cased, and writing pads to seven fields with
        // no birthday.
        var runner = new SimeRunnerRecord("1;ab1;Mari;Maasikas");
        Assert.Equal(("AB1", "", "", SPORTidentCommon.NOTIME, DateTime.MinValue), (runner.ChipNumber, runner.ClubName, runner.RaceClass, runner.StartTime, runner.Birthday));
        Assert.Equal("1;AB1;Mari;Maasikas;;;", runner.ToSimeString());

        // Unlike SimeResults, the club keeps its bar and country. The bar in the first field gives
        // DbNumber, which isn't written back, and the start 10:00:00 is 3600000.
        runner = new SimeRunnerRecord("2|X9;102;Kati;Kask;OK|EST;W21;10:00:00;1990-05-01");
        Assert.Equal(("X9", "OK|EST", 3600000, new DateTime(1990, 5, 1)), (runner.DbNumber, runner.ClubName, runner.StartTime, runner.Birthday));
        Assert.Equal("2;102;Kati;Kask;OK|EST;W21;10:00:00;1990-05-01", runner.ToSimeString());

        // An empty start time is written back empty.
        runner = new SimeRunnerRecord("3;103;Jaan;Tamm;OK;M21;;1985-12-31");
        Assert.Equal("3;103;Jaan;Tamm;OK;M21;;1985-12-31", runner.ToSimeString());
        // A line of three fields leaves the chip number null.
        Assert.Null(new SimeRunnerRecord("4;104;Jaan").ChipNumber);
    }
}
