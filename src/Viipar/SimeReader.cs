/*
 * Turns one card's punch list into a SIME result line. It finds the runner through the chip table
 * and the runners file, picks start and finish times from the punch list by position, builds the
 * course punches, and appends the line to sime_file. simeConf and chipDbs are static and filled by
 * Program at startup, before the reader thread calls SaveSimeResult. Times are in hundredths of a
 * second.
 */
using Viipar.Models;

using SPORTidentComponent;
using SPORTidentComponent.Models;

namespace Viipar;

public static class SimeReader
{
    /// <summary>
    /// Starts with constructor defaults; Program replaces it with the deserialized seaded.json.
    /// </summary>
    public static SimeSettings simeConf = new();
    public static List<ChipDb> chipDbs = new();

    /// <summary>
    /// Takes the reversed 8-byte chip id and the raw all-punches payload, laid out as in
    /// ReadSerial's A case.
    /// </summary>
    internal static void SaveSimeResult(byte[] nfcid, byte[] viiparData)
    {
        string nfcstr = Common.NFCId(nfcid);
        // Placeholder runner, used as is when no chip list was loaded.
        SimeRunnerRecord runner = new SimeRunnerRecord() { FirstName = "No", LastName = "Name" };

        if (chipDbs.Count > 0)
        {
            var chip = chipDbs.Find(x => x.NfcHex == nfcstr);
            if (chip != null && !string.IsNullOrEmpty(simeConf.runners_file))
            {
                // Lines are read with the system default encoding until one has the chip's number;
                // if none does, runner ends up as the last line parsed, which the check below
                // replaces.
                using (StreamReader sr = new(simeConf.runners_file, System.Text.Encoding.Default))
                {
                    while (sr.Peek() >= 0)
                    {
                        runner = new SimeRunnerRecord(sr.ReadLine());
                        if (runner != null && runner.ChipNumber == chip.Number)
                        {
                            break;
                        }
                    }
                }
            }
            // A missing chip or a missing runner gives a runner with chip number 0 and a red
            // warning, and the result is still written.
            if (chip == null || runner.ChipNumber != chip.Number)
            {
                runner = new SimeRunnerRecord() { ChipNumber = "0" };
                Console.ForegroundColor = ConsoleColor.Red;
                if (chip == null)
                {
                    Console.WriteLine("Missing Chip ::  " + nfcstr);
                }
                else
                {
                    Console.WriteLine("Can't find runner :: chip " + nfcstr + " nr " + chip.Number);
                }
                Console.ForegroundColor = ConsoleColor.White;
            }
        }

        byte[] tp = new byte[3];

        List<ViiparTime> vtimes = new();
        // Position in vtimes of the last record with a non-zero control; it stays 0 if there is
        // none.
        int lastCpIndex = 0;
        for (int pn = 0; pn < viiparData[13] - 4; pn += 4)
        {
            Array.Copy(viiparData, 15 + pn, tp, 0, 3);
            // Times are rounded down to a multiple of secround, e.g. 127 with secround 5 gives
            // 125. A secround of 0 throws here; when seaded.json leaves it out it is 1.
            vtimes.Add(new ViiparTime() { Control = viiparData[18 + pn], Time = Common.NfcTime(tp) / simeConf.secround * simeConf.secround });
            if (viiparData[18 + pn] != 0)
            {
                lastCpIndex = vtimes.Count - 1;
            }
        }

        if (vtimes.Count > 0)
        {
            // startcp and finishcp are positions in vtimes, not control codes; a startcp of -1
            // takes the runner file's start time. The finish is -1 when finishcp is -1 or when its
            // record has control 0.
            RaceResult result = new RaceResult() { StartTime = (simeConf.startcp == -1) ? runner.StartTime : vtimes[simeConf.startcp].Time, FinishTime = (simeConf.finishcp == -1 || vtimes[simeConf.finishcp].Control == 0) ? -1 : vtimes[simeConf.finishcp].Time };

            // With finishcp -1, the finish is the last record that has a control, used only when
            // it lies beyond position 1.
            if (simeConf.finishcp == -1 && lastCpIndex > 1 && lastCpIndex < vtimes.Count)
            {
                result.FinishTime = vtimes[lastCpIndex].Time;
            }
            // A missing finish, or a finish not after the start, gives 300000000; otherwise start
            // 1000 and finish 361000 give 360000 hundredths, which is one hour.
            if (result.FinishTime == -1 || result.FinishTime <= result.StartTime)
            {
                result.ResultTime = 300000000;
            }
            else
            {
                result.ResultTime = result.FinishTime - result.StartTime;
            }

            SimeResults sRes = new(runner, result);

            int loopcount = 0;

            if (simeConf.finishcp == -1)
            {
                // basecourse
                int lastTime = -1;
                for (byte tp2 = 2; tp2 < lastCpIndex; tp2++)
                {
                    // Punches within one second (100 hundredths) of the previous one kept are
                    // dropped as repeats. Only entries between index 2 and the last control are
                    // taken as course punches.
                    if (Math.Abs(lastTime - vtimes[tp2].Time) > 100)
                    {
                        if (vtimes[tp2].Control != 0)
                            result.Punches.Add(new SimeTimeControl() { ControlCode = vtimes[tp2].Control, PunchTime = vtimes[tp2].Time, ControlStatus = SPORTidentCommon.SimeControlStatus.ok });
                        // The constructor does not set countloop, so it is 0 unless seaded.json
                        // gives it; only -1 turns off loop counting and the class suffix.
                        if (simeConf.countloop != -1 && vtimes[tp2].Control == simeConf.countloop)
                        {
                            loopcount++;
                        }
                        lastTime = vtimes[tp2].Time;
                    }
                }

            }
            else
            {
                // given controls
                foreach (var cp in simeConf.controls)
                {
                    if (vtimes[cp].Control != 0)
                        result.Punches.Add(new SimeTimeControl() { ControlCode = vtimes[cp].Control, PunchTime = vtimes[cp].Time, ControlStatus = SPORTidentCommon.SimeControlStatus.ok });
                    else
                        result.Punches.Add(new SimeTimeControl() { ControlCode = cp, PunchTime = -1, ControlStatus = SPORTidentCommon.SimeControlStatus.ok });
                }

            }
            if (simeConf.countloop != -1)
            {
                // The class gets the loop count plus one, so class M with two loop punches becomes
                // M3; in given-controls mode loopcount stays 0, so the suffix is 1.
                sRes.Runner.RaceClass += (loopcount + 1).ToString();
            }
            // Appended in the extended layout, one line per card read; SaveLocalResultFile reads
            // this file back.
            File.AppendAllText(simeConf.sime_file, sRes.ToSimeString(SimeResultsFormat.extended, true) + "\r\n");
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            Console.WriteLine($" {nfcstr} : Name: {sRes.Runner.FirstName} {sRes.Runner.LastName} Class: {sRes.Runner.RaceClass} Result = {SPORTidentCommon.IntResToMS(sRes.Result.ResultTime)} lastTime: {lastCpIndex}");
            Console.ForegroundColor = ConsoleColor.White;

        }
        else
        {
            Console.WriteLine("No Times!!");
        }

    }
}
