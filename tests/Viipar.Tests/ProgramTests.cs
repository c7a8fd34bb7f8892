/*
 * Runs the built Viipar and ViiparDevice programs with dotnet in a temporary folder and drives
 * them through standard input and output. ViiparDevice creates the port link that Viipar opens, so
 * each test starts the device before Viipar. Tests then type lines into either program and wait
 * for text in their gathered output. Files the programs write, such as log.txt or the sime and
 * result files, are read back from the same folder. Every process is ended and the folder deleted
 * when the test ends.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Viipar.Tests;

/// <summary>
/// Runs the built program as a user does, against the device stand-in on a pseudo-terminal.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    private const string Card1 = "04-A1-B2-C3-D4-E5-F6-07";
    private const string Card2 = "04-A1-B2-C3-D4-E5-F6-08";
    private const string Card3 = "04-A1-B2-C3-D4-E5-F6-09";
    private const string Unknown = "04-A1-B2-C3-D4-E5-F6-0A";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and process list.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("viipar").FullName;
    private readonly List<Proc> procs = new();

    private string Port => Path.Combine(dir, "port");
    /// <summary>
    /// log.txt is the file name passed to Viipar, relative to the working folder.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(dir, "log.txt"));

    private Proc Start(string dll, params string[] args)
    {
        var proc = new Proc(dir, dll, args);
        procs.Add(proc);
        return proc;
    }

    private Proc Device()
    {
        var device = Start("ViiparDevice.dll", Port);
        // The device prints the full link path once the link exists, so waiting for it keeps
        // Viipar from opening a port that isn't there yet.
        device.WaitFor(Port);
        return device;
    }

    /// <summary>
    /// The program reads its input only once the port is open, so a second help text shows that
    /// the device's frames will be read.
    /// </summary>
    private Proc Viipar()
    {
        var viipar = Start("Viipar.dll", Port, "log.txt");
        viipar.Type("h");
        viipar.WaitFor(" enter command:", 2);
        return viipar;
    }

    public void Dispose()
    {
        // Reverse order ends Viipar before the device that owns its port; the folder is deleted
        // only after every process has ended or been killed.
        foreach (var proc in Enumerable.Reverse(procs))
            proc.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        var viipar = Start("Viipar.dll");
        viipar.WaitForExit();
        // Proc joins lines with \n, whatever line ending the platform uses.
        Assert.Contains("viipar [port] [logfile]\nviipar -sime\n", viipar.Output);
    }

    [Fact]
    public void ReadConfigShowsDeviceSettings()
    {
        Device();
        var viipar = Viipar();
        viipar.Type("c");
        // The device starts in mode 1, control 1, beep 1 with an empty memory, so mempos is 0.
        Assert.Contains("Mode........: fix TC, CP:1; Beep:1; Mempos:0", viipar.WaitFor("Diff (ms)"));
    }

    [Fact]
    public void SetConfigChecksModeAndSendsNewValues()
    {
        Device();
        var viipar = Viipar();
        // Mode 9 is refused. Then mode 3, control 5 and beep 0 are sent, the device keeps them,
        // and the next read shows them.
        viipar.Type("C", "9");
        viipar.WaitFor("** WRONG MODE **");
        viipar.Type("C", "3", "5", "0");
        viipar.WaitFor("Viipar : OK");
        viipar.Type("c");
        Assert.Contains("Mode........: readout all, CP:5; Beep:0;", viipar.WaitFor("Diff (ms)"));
    }

    [Fact]
    public void LivePunchesAreShownAndLogged()
    {
        var device = Device();
        var viipar = Viipar();
        // Frames arrive in typed order, so waiting for the second punch means the first has been
        // shown too.
        device.Type($"D {Card1}", $"P {Card2}");
        string output = viipar.WaitFor("PunchP#");
        Assert.Contains($"PunchD# TP: 1 nfcid: {Card1}, time: ", output);
        Assert.Contains($"PunchP# TP: 1 nfcid: {Card2}, time: ", output);
        // Waiting for exit makes sure the log is complete when it is read.
        viipar.Quit();
        // Each live punch gives one log line: the id, 1, the device time with milliseconds, and 1,
        // as both control and mode are 1.
        Assert.Matches($@"^{Card1}\|1\|\d\d:\d\d:\d\d\.\d{{3}}\|1\n{Card2}\|1\|\d\d:\d\d:\d\d\.\d{{3}}\|1\n$", Log);
    }

    [Fact]
    public void BackupPunchAndReadoutAreShownAndLogged()
    {
        var device = Device();
        var viipar = Viipar();
        // B sends a backup punch for control 7. A sends a readout of control=time pairs, here
        // controls 0 and 9.
        device.Type($"B {Card1} 7 10:11:12.13", $"A {Card2} 0=10:00:00.00 9=10:20:00.50");
        string output = viipar.WaitFor("P 9:");
        Assert.Contains($"Punch# CP: 1/7 NFC-id: {Card1}, Time: 10:11:12.13", output);
        Assert.Contains($"Punch# nfcid: {Card2} \nP 0: 10:00:00.00\nP 9: 10:20:00.50\n", output);
        viipar.Quit();
        // The backup punch is logged with 1 where the printout shows 1/7. The readout is logged as
        // the id, 1, then control and time pairs with a trailing bar.
        Assert.Equal($"{Card1}|1|10:11:12.13|1\n{Card2}|1|0|10:00:00.00|9|10:20:00.50|\n", Log);
    }

    [Fact]
    public void MemoryIsReadAndErased()
    {
        var device = Device();
        var viipar = Viipar();
        device.Type($"D {Card1}", $"D {Card2}");
        // Both punches must be stored before the memory is read, hence the count of 2.
        viipar.WaitFor("PunchD#", 2);
        viipar.Type("m");
        string output = viipar.WaitFor("Viipar : Mem END");
        Assert.Contains($"Mem CP: 1 NFC-id: {Card1}, Time: ", output);
        Assert.Contains($"Mem CP: 1 NFC-id: {Card2}, Time: ", output);
        // Memory entries are logged too, with hundredths; the last log line is the second card.
        Assert.Matches($@"\n{Card2}\|1\|\d\d:\d\d:\d\d\.\d\d\|1\n$", Log);
        viipar.Type("e");
        viipar.WaitFor("Viipar : OK");
        viipar.Type("m");
        // Output keeps everything since start, so a second Mem END is awaited. The two Mem CP
        // lines counted are those of the first readout, as the erased memory adds none.
        output = viipar.WaitFor("Viipar : Mem END", 2);
        Assert.Equal(2, Regex.Matches(output, "Mem CP:").Count);
    }

    [Fact]
    public void MalformedFramesLeaveTheReaderRunning()
    {
        var device = Device();
        var viipar = Viipar();
        // Each x line sends raw bytes that don't form a frame Viipar accepts. Viipar reports an
        // error and goes on, and the closing live punch shows its reader still works.
        device.Type("x 2A 00");
        viipar.WaitFor("VIIPAR >> \nerror\n");
        device.Type("x 2A 03 4F 00");
        viipar.WaitFor("VIIPAR >> \nerror\n", 2);
        device.Type("x 2A 0E 43 09 01 01 1A 0C 0E 01 0A 00 00 00 00 00");
        viipar.WaitFor("Port timeout or error: ");
        device.Type($"D {Card1}");
        viipar.WaitFor($"PunchD# TP: 1 nfcid: {Card1}");
    }

    [Fact]
    public void SimeModeWritesResultFiles()
    {
        // In -sime mode the port and file names come from seaded.json in the working folder; the
        // raw string keeps the JSON braces single while putting in Port.
        File.WriteAllText(Path.Combine(dir, "seaded.json"), $$"""
            { "port": "{{Port}}", "runners_file": "runners.txt", "chips_file": "chips.txt", "sime_file": "sime.txt",
              "result_file": "results.txt", "controls": [], "startcp": 0, "finishcp": -1, "countloop": -1 }
            """);
        // Runners name chips 101 to 103, and chips.txt maps those to cards; the Unknown card is in
        // neither.
        File.WriteAllText(Path.Combine(dir, "chips.txt"), $"101;{Card1}\n102;{Card2}\n103;{Card3}\n");
        File.WriteAllText(Path.Combine(dir, "runners.txt"), "1;101;Mari;Maasikas;OK Ilves;W21\n2;102;Kati;Kask;Rakvere OK;W21\n3;103;Jaan;Tamm;OK Ilves;M21\n");
        var device = Device();
        var viipar = Start("Viipar.dll", "-sime");
        // The device logs each frame it receives. 21-01-63 is Viipar's one-byte c request, so the
        // port is open before the readouts are sent.
        device.WaitFor("<< 21-01-63");
        device.Type($"A {Card1} 0=10:00:00.00 5=10:05:00.00 9=10:20:00.00",
            $"A {Card2} 0=10:00:00.00 5=10:06:00.00 9=10:18:00.05",
            $"A {Card3} 0=11:00:00.00 5=11:07:00.00 9=11:30:00.00",
            $"A {Unknown} 0=11:00:00.00 5=11:05:00.00 9=11:25:00.00");
        // The unknown card is reported as missing.
        Assert.Contains($"Missing Chip ::  {Unknown}", viipar.WaitFor($" {Unknown} : Name:"));
        viipar.Quit();
        string[] sime = File.ReadAllLines(Path.Combine(dir, "sime.txt"));
        // There is one line per readout, in the order sent, with the unknown card included. Mari
        // finishes 20 minutes after her 10:00 start.
        Assert.Equal(4, sime.Length);
        Assert.StartsWith("1;101;Mari;Maasikas;OK Ilves;W21;00:20:00.0;C;", sime[0]);
        Assert.StartsWith("3;103;Jaan;Tamm;OK Ilves;M21;00:30:00.0;C;", sime[2]);
        // Results are grouped by class, M21 first, and ranked by time, so Kati's 18:00.05 comes
        // before Mari's 20:00. Line endings are normalised before the check.
        Assert.Contains("** M21 **\n  1 00:30:00.0  Jaan TAMM (OK Ilves) \n** W21 **\n  1 00:18:00.05 Kati KASK (Rakvere OK) \n  2 00:20:00.0  Mari MAASIKAS (OK Ilves) \n",
            File.ReadAllText(Path.Combine(dir, "results.txt")).ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// A child process started from the test output folder, its output gathered as it comes.
    /// </summary>
    private sealed class Proc : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new();

        public Proc(string dir, string dll, string[] args)
        {
            // The dll is run from the test output folder, but the working folder is the temp
            // folder, so relative file names land there.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            process = Process.Start(info)!;
            // Each output line is stored with \n; at the end of the stream Data is null and only
            // the \n is added.
            process.OutputDataReceived += (_, e) =>
            {
                lock (output)
                    output.Append(e.Data).Append('\n');
            };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get
            {
                lock (output)
                    return output.ToString();
            }
        }

        public void Type(params string[] lines)
        {
            foreach (string line in lines)
                process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Counts matches in all output since the process began, so times is the total and not the
        /// number of new matches since the call. After 20 s it fails with the output so far.
        /// </summary>
        public string WaitFor(string text, int times = 1)
        {
            var clock = Stopwatch.StartNew();
            while (Regex.Matches(Output, Regex.Escape(text)).Count < times)
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20))
                    Assert.Fail($"no \"{text}\" x{times} in:\n{Output}");
                Thread.Sleep(50);
            }
            return Output;
        }

        public void WaitForExit()
        {
            // The timed wait checks that the process ends. The second wait, without a timeout,
            // lets the async output handlers finish so that Output is complete.
            Assert.True(process.WaitForExit(20000), Output);
            process.WaitForExit();
        }

        public void Quit()
        {
            Type("q");
            WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Closing standard input gives the program end of input, which ends the device's
                // typing loop. After 3 s the process and its children are killed.
                process.StandardInput.Close();
                if (!process.WaitForExit(3000))
                    process.Kill(true);
            }
            process.Dispose();
        }
    }
}
