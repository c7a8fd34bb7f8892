/*
 * Runs a console tool that talks to a timing device over a serial port. The main thread reads
 * keyboard commands and writes command frames, while a second thread polls the port, splits what
 * it reads into frames, and prints or logs them. Both threads share the port and the _continue
 * flag, which must be set before the reader starts and cleared to stop it. In -sime mode, the
 * settings and the chip list are loaded into SimeReader before the port opens, and each
 * all-punches frame becomes a SIME result line and a ranked result file. Punch lines can also be
 * appended to a log file given as the second argument.
 */
using System.IO.Ports;
using System.Text;
using System.Text.Json;

namespace Viipar;

internal class Program
{
    /// <summary>
    /// Shared by both threads: the keyboard loop clears it on q, the reader loop stops when it sees
    /// it cleared, and a closed port in the reader also clears it.
    /// </summary>
    private static bool _continue = false;
    private static SerialPort _serialPort;
    /// <summary>
    /// Highest timing point number accepted by the set-conf prompt, so the accepted range is 0..27.
    /// </summary>
    private const int MAXCP = 27;
    /// <summary>
    /// Log file for punch lines, taken from the second argument; while it is empty, SaveToFile
    /// writes nothing.
    /// </summary>
    static string outFileName = string.Empty;
    /// <summary>
    /// Set once the -sime branch has run; it silences the reader's console echo and turns on SIME
    /// result writing for all-punches frames.
    /// </summary>
    static bool isSimeMode = false;

    private static void Main(string[] args)
    {
        // Created up front but started only after the port opens and _continue is true, since
        // ReadSerial exits at once if the flag is false.
        Thread readerThread = new (ReadSerial);
        Console.WriteLine("Viipar 2020-2022 it: Mart Kask");
        try
        {
            if (args.Length > 0)
            {
                // The first argument is a port name, unless it is -sime, in which case the port
                // comes from seaded.json instead.
                string? portnr = args[0];
                if (args.Length > 1)
                {
                    // A second argument sets the log file in either mode.
                    outFileName = args[1];
                }
                if (args[0] == "-sime")
                {
                    try
                    {
                        using (StreamReader sr = new("seaded.json"))
                        {
                            SimeReader.simeConf = JsonSerializer.Deserialize<Viipar.Models.SimeSettings>(sr.ReadToEnd());
                        }
                    }
                    catch (Exception e)
                    {
                        // If seaded.json cannot be read or parsed, only the message is shown and
                        // simeConf keeps its constructor defaults, whose port is null.
                        Console.WriteLine(e.Message);
                    }
                    portnr = SimeReader.simeConf.port;
                    if (!string.IsNullOrEmpty(SimeReader.simeConf.chips_file))
                    {
                        // Each chips file line is taken as number;hex, and lines that do not split
                        // into exactly two fields are skipped. The hex is trimmed because
                        // SimeReader matches it by exact string equality against the NFC id built
                        // from a punch.
                        using (StreamReader sr2 = new(SimeReader.simeConf.chips_file))
                        {
                            while (sr2.Peek() >= 0)
                            {
                                string[] ln = sr2.ReadLine().Split(';');
                                if (ln.Length == 2)
                                {
                                    SimeReader.chipDbs.Add(new Viipar.Models.ChipDb() { Number = ln[0].ToUpper(), NfcHex = ln[1].Trim() });
                                }
                            }
                        }
                        SimeReader.chipDbs.Sort((a, b) => a.NfcHex.CompareTo(b.NfcHex));
                    }
                    isSimeMode = true;
                    Console.WriteLine($"SIME reader mode, chips:{SimeReader.chipDbs.Count} output: {SimeReader.simeConf.sime_file} ");
                }
                else
                {
                    // Without -sime, the first argument is used directly as the port name and the
                    // command list is shown.
                    ShowHelp();
                }
                // 115200 baud with 1.5 s read and write timeouts; a timeout inside the reader
                // thread is caught there and only printed.
                _serialPort = new SerialPort(portnr, 115200) { ReadTimeout = 1500, WriteTimeout = 1500, ReadBufferSize = 20 };
                if (_serialPort is null)
                {
                    Console.WriteLine("Wrong port number " + portnr);
                }
                else
                {
                    _serialPort.Open();
                    // Set before Start so the reader's while loop is entered.
                    _continue = true;
                    readerThread.Start();
                    if (isSimeMode)
                    {
                        // In SIME mode, one fixed three-byte command frame is sent at startup,
                        // built like the frames the c, e and m keys send: 0x21, a length byte of
                        // 1, then one command byte.
                        byte[] dsend = new byte[] { 0x21, 0x01, 0x63 };
                        _serialPort.Write(dsend, 0, 3);
                    }
                    while (_continue)
                    {
                        // End of input, where ReadLine gives null, is treated as q, so the program
                        // shuts down instead of looping.
                        string? str = Console.ReadLine() ?? "q";
                        if (str.Length > 0)
                        {
                            // Only the first character of the line counts; anything after it is
                            // ignored.
                            switch (str[0])
                            {
                                case 'q':
                                    _continue = false;
                                    break;
                                case 'h':
                                    ShowHelp();
                                    break;
                                case 'c':
                                case 'e':
                                case 'm':
                                    // The device's reply arrives on the reader thread and is
                                    // printed there, not here.
                                    byte[] dsend = new byte[] { 0x21, 0x01, (byte)str[0] };
                                    _serialPort.Write(dsend, 0, 3);
                                    break;
                                case 'C':
                                    byte mode = 0;
                                    byte cp = 0;
                                    byte beep = 0;
                                    Console.WriteLine(" Set mode: ");
                                    foreach (var item in Common.ViiparModes)
                                    {
                                        Console.WriteLine($" {item.Key} - {item.Value}");
                                    }
                                    Console.Write("::");
                                    str = Console.ReadLine();
                                    // Input that does not parse, including values over 255, leaves
                                    // mode at 0, which is then checked against the known modes
                                    // like any other value.
                                    _ = byte.TryParse(str, out mode);
                                    if (!Common.ViiparModes.ContainsKey(mode))
                                    {
                                        Console.WriteLine("** WRONG MODE **");
                                        break;
                                    }
                                    Console.Write($" Set Timing control NR (0-start, 1..{MAXCP} for timing point):: ");
                                    str = Console.ReadLine();
                                    // Unparsable input becomes 0, the start point, and passes the
                                    // range check.
                                    _ = byte.TryParse(str, out cp);
                                    if (cp < 0 || cp > MAXCP)
                                    {
                                        Console.WriteLine("** WRONG NUMBER **");
                                        break;
                                    }

                                    Console.Write(" Set beeper (0,1)::");
                                    str = Console.ReadLine();
                                    // As above, unparsable input becomes 0 and is accepted.
                                    _ = byte.TryParse(str, out beep);
                                    if (beep < 0 || beep > 1)
                                    {
                                        Console.WriteLine("** WRONG VALUE **");
                                        break;
                                    }
                                    // The frame carries the time one second ahead, with the year
                                    // as an offset from 2000 and Sunday sent as 7 instead of
                                    // .NET's 0, followed by a closing 0 byte. The length byte 0x0C
                                    // matches the 12 bytes after it.
                                    var dtNow = DateTime.Now.AddSeconds(1);
                                    byte[] msg_send = new byte[] { 0x21, 0x0C, 0x43, mode, cp, beep, (byte)(dtNow.Year - 2000), (byte)dtNow.Month, (byte)dtNow.Day, (byte)(dtNow.DayOfWeek == 0 ? 7 : (int)dtNow.DayOfWeek), (byte)dtNow.Hour, (byte)dtNow.Minute, (byte)dtNow.Second, 0x00 };
                                    // Sleeping to the end of the current second makes the frame
                                    // leave just before the second it names begins: at
                                    // 10:15:20.300, dtNow is 10:15:21.300, the sleep is 699 ms,
                                    // and the write happens near 10:15:20.999.
                                    Thread.Sleep(999 - dtNow.Millisecond);
                                    _serialPort.Write(msg_send, 0, 14);
                                    Console.WriteLine("[Conf sent]");
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // Waits for the reader, which sees the cleared flag within one 200 ms sleep,
                    // before closing the port it uses.
                    readerThread.Join();
                    _serialPort.Close();
                }
            }
            else
            {
                // Called with no arguments, the program only prints usage and the serial port
                // names the system reports.
                Console.WriteLine("viipar [port] [logfile]");
                Console.WriteLine("viipar -sime");
                foreach (string s in SerialPort.GetPortNames())
                {
                    Console.WriteLine(s);
                }
            }
        }
        catch (Exception e)
        {
            // Any failure in setup or in the keyboard loop ends up here, for example a port that
            // cannot be opened; clearing the flag stops the reader if it was started.
            Console.WriteLine(e.Message);
            _continue = false;
            // _serialPort is still null if the failure came before it was created, for example
            // while reading the chips file.
            _serialPort?.Close();
        }
    }

    /// <summary>
    /// Lists the keyboard commands handled by Main's switch; c and C are different commands because
    /// the match is case-sensitive.
    /// </summary>
    private static void ShowHelp()
    {
        Console.WriteLine(" q - quit");
        Console.WriteLine(" h - help");
        Console.WriteLine(" c - read conf");
        Console.WriteLine(" C - set conf");
        Console.WriteLine(" m - read all from EEPROM memory");
        Console.WriteLine(" e - erase EEPROM memory");
        Console.WriteLine(" ============================== ");
        Console.WriteLine(" enter command: ");
    }

    /// <summary>
    /// Runs on the reader thread: every 200 ms it takes whatever bytes are waiting and walks
    /// through them frame by frame, with rapos as the offset of the next frame. Each decoded frame
    /// is printed unless SIME mode is on. Frames are a type byte, a length byte, and that many
    /// payload bytes. Exceptions are printed and the loop continues, so a read timeout does not
    /// stop it.
    /// </summary>
    public static void ReadSerial()
    {
        // Reused for every frame: uid takes the 8-byte chip id and tp takes the 3 time bytes
        // passed to Common.NfcTime.
        byte[] uid = new byte[8];
        byte[] tp = new byte[3];

        while (_continue)
        {
            try
            {
                // When Main closes the port after a failure, this check makes the loop stop on its
                // own.
                if (!_serialPort.IsOpen)
                {
                    _continue = false;
                    break;
                }
                // Only bytes already buffered are read; a frame whose end has not arrived yet is
                // skipped by the length check below.
                var rlen = _serialPort.BytesToRead;
                if (rlen > 0)
                {
                    string? strOutput = "error";
                    byte[] raw_data = new byte[rlen];
                    _serialPort.Read(raw_data, 0, rlen);
                    byte[] data = new byte[rlen];

                    int rapos = 0;
                    while (rapos < rlen)
                    {
                        // Shifts the unread part to the front of data, so data[0] is the current
                        // frame's type byte and data[1] its length.
                        Array.Copy(raw_data, rapos, data, 0, rlen - rapos);

                        switch (data[0])
                        {
                            case 0x80:
                            case 0x87:
                            case 0x8E:
                                // Debug frames are printed as the whole buffer in hex and skipped
                                // by their length plus the two header bytes, so a length byte of 5
                                // advances rapos by 7.
                                strOutput = "Dbg:" + BitConverter.ToString(data);
                                rapos += data[1] + 2;
                                break;
                            case 0x2A:  // NFC command
                                var cdnow = DateTime.Now;
                                // The payload follows the two header bytes; rapos is advanced
                                // before the check, so the outer loop moves past this frame either
                                // way.
                                int len = data[1];
                                rapos += len + 2;
                                // A frame cut off by the read, or one with no payload, is skipped.
                                if (rapos <= rlen && len > 0)
                                {
                                    var msg = new byte[len];
                                    Array.Copy(data, 2, msg, 0, len);
                                    switch ((char)msg[0])
                                    {
                                        case 'C':  // Get config respho
                                            int batvalue = 0;
                                            // Config reply layout: msg[1] mode, msg[2] control,
                                            // msg[3] beeper, msg[4..6] year offset, month and day,
                                            // msg[8..10] hour, minute and second, and msg[11]
                                            // hundredths, which ×10 turns into milliseconds.
                                            // msg[7], where the set frame puts the day of week, is
                                            // not read. The mode byte must be a key of
                                            // Common.ViiparModes, or the lookup below throws.
                                            DateTime dat = new(2000 + msg[4], msg[5], msg[6], msg[8], msg[9], msg[10], msg[11] * 10);
                                            // Memory position is a little-endian 16-bit value
                                            // divided by 16, so bytes 0x20, 0x01 give 288 / 16 =
                                            // 18.
                                            int mempos = (msg[12] + msg[13] * 256) / 16;
                                            if (len > 16) // 16C 03 07 0E 14 0B 12 05 00 00  01 00 0C 00 10 90 F6 2C FE 00
                                            {
                                                // Battery value is a little-endian 32-bit number
                                                // from msg[14..17], present only in replies longer
                                                // than 16 bytes. It is divided by 0.9 and truncated,
                                                // so 900 shows as 1000; shorter replies show 0.
                                                batvalue = msg[14] + msg[15] * 256 + msg[16] * 65536 + msg[17] * 16777216;
                                                batvalue = (int)(batvalue / 0.9);
                                            }
                                            strOutput = "Settings# \r\n" +
                                                $"Mode........: {Common.ViiparModes[msg[1]]}, CP:{msg[2]}; Beep:{msg[3]}; Mempos:{mempos} \r\n" +
                                                $"Viipar Time.: {dat.ToLongTimeString()}.{dat.Millisecond:D3} date: {dat.ToShortDateString()} \r\n" +
                                                $"Bat value...: {batvalue} \r\n";
                                            strOutput += $"PC Time.....: {cdnow.ToLongTimeString()}.{cdnow.Millisecond:D3} date: {cdnow.ToShortDateString()} \r\n";
                                            // Positive when the device clock is ahead of the PC.
                                            var diffMs = dat.Subtract(cdnow);
                                            strOutput += $"Diff (ms)...: {diffMs.TotalMilliseconds}";
                                            break;
                                        case 'D':  // Normal punch
                                        case 'P':  // Finish punch
                                            // The chip id sits at msg[3..10] and is reversed
                                            // before formatting, so the last id byte on the wire
                                            // comes first in the id string.
                                            Array.Copy(msg, 3, uid, 0, 8);
                                            Array.Reverse(uid);
                                            // The punch time is 12 characters at msg[12..23]:
                                            // two-digit hours, minutes and seconds at offsets 0, 3
                                            // and 6 and three-digit milliseconds at 9, with one
                                            // separator character between them.
                                            string timestr = Encoding.UTF8.GetString(msg, 12, 12);
                                            strOutput = $"Punch{(char)msg[0]}# TP: {msg[1]} nfcid: {Common.NFCId(uid)}, time: {timestr} \r\n";
                                            strOutput += $"PC Time.....: {cdnow.ToLongTimeString()}.{cdnow.Millisecond:D3} date: {cdnow.ToShortDateString()} \r\n";
                                            // compare times
                                            int tstHour = Convert.ToInt32(timestr.Substring(0, 2));
                                            int tstMin = Convert.ToInt32(timestr.Substring(3, 2));
                                            int tstSec = Convert.ToInt32(timestr.Substring(6, 2));
                                            int tstMs = Convert.ToInt32(timestr.Substring(9, 3));
                                            // The device sends only a time of day, so the PC's
                                            // current date is used to build a comparable DateTime.
                                            DateTime viiparDate = new(cdnow.Year, cdnow.Month, cdnow.Day, tstHour, tstMin, tstSec, tstMs);
                                            var diffMs2 = viiparDate.Subtract(cdnow);
                                            strOutput += $"Time Diff...: {diffMs2.TotalMilliseconds}";
                                            // Log line layout: id|timing point|time|msg[2].
                                            SaveToFile($"{Common.NFCId(uid)}|{msg[1]}|{timestr}|{msg[2]}");
                                            break;
                                        case 'B':        // NFC Backup punch
                                            Array.Copy(msg, 3, uid, 0, 8);
                                            Array.Reverse(uid);
                                            // Backup punch: time bytes at msg[15..17] and a
                                            // control number at msg[18], which is printed next to
                                            // msg[1].
                                            Array.Copy(msg, 15, tp, 0, 3);
                                            string TimeSTR = Common.TimeInString(Common.NfcTime(tp));
                                            strOutput = $"Punch# CP: {msg[1]}/{msg[18]} NFC-id: {Common.NFCId(uid)}, Time: {TimeSTR}";
                                            SaveToFile($"{Common.NFCId(uid)}|{msg[1]}|{TimeSTR}|{msg[2]}");
                                            break;
                                        case 'A':           // NFC All punches
                                            Array.Copy(msg, 3, uid, 0, 8);
                                            Array.Reverse(uid);
                                            strOutput = "Punch# nfcid: " + Common.NFCId(uid) + " \r\n";
                                            string resultLine = string.Empty;
                                            // Punch records start at msg[15] and take 4 bytes
                                            // each: 3 time bytes, then the control byte at msg[18
                                            // + pn]. msg[13] minus 4 bounds the walk, so msg[13] =
                                            // 12 reads pn 0 and 4, which is two records.
                                            for (int pn = 0; pn < msg[13] - 4; pn += 4)
                                            {
                                                Array.Copy(msg, 15 + pn, tp, 0, 3);
                                                TimeSTR = Common.TimeInString(Common.NfcTime(tp));
                                                strOutput += $"P {msg[18 + pn]}: {TimeSTR}\r\n";
                                                resultLine += $"{msg[18 + pn]}|{TimeSTR}|";
                                            }
                                            // Log line layout: id|msg[1]| followed by
                                            // control|time| for each record.
                                            SaveToFile($"{Common.NFCId(uid)}|{msg[1]}|{resultLine}");
                                            if (isSimeMode)
                                            {
                                                // The SIME line is written first so that the result
                                                // file rebuilt next already includes this runner.
                                                SimeReader.SaveSimeResult(uid, msg);
                                                SaveLocalResultFile();
                                            }

                                            break;
                                        case 'M':  // Read memory
                                            // A payload of just the command byte marks the end of
                                            // the memory dump; any longer payload is one stored
                                            // punch with its time at msg[12..14].
                                            if (len > 1)
                                            {
                                                Array.Copy(msg, 3, uid, 0, 8);
                                                Array.Reverse(uid);
                                                Array.Copy(msg, 12, tp, 0, 3);
                                                string mTimeSTR = Common.TimeInString(Common.NfcTime(tp));
                                                strOutput = $"Mem CP: {msg[1]} NFC-id: {Common.NFCId(uid)}, Time: {mTimeSTR}";
                                                SaveToFile($"{Common.NFCId(uid)}|{msg[1]}|{mTimeSTR}|{msg[2]}");
                                            }
                                            else
                                            {
                                                strOutput = "Viipar : Mem END";
                                            }
                                            break;
                                        case 'O':
                                            strOutput = "Viipar : OK";
                                            break;
                                        case 'E':
                                            strOutput = "Viipar : Error";
                                            break;
                                        default:
                                            strOutput = "Unhandled command : " + BitConverter.ToString(msg);
                                            break;
                                    }
                                }
                                break;
                            default:
                                // After an unknown type byte the rest cannot be framed, so the
                                // whole read is printed and abandoned.
                                strOutput = "Unhandled raw_data : " + BitConverter.ToString(raw_data);
                                rapos = rlen;
                                break;
                        }
                        // Printed once per frame, so a single read can print several blocks.
                        if (!isSimeMode) Console.WriteLine("VIIPAR >> \r\n" + strOutput);
                    }
                }
                Thread.Sleep(200);

            }
            catch (Exception e)
            {
                // Exceptions, including read timeouts, are reported and the loop goes on with the
                // next poll.
                Console.WriteLine("Port timeout or error: " + e.Message + " ");
            }
        }
    }

    /// <summary>
    /// Appends one line to the log file given on the command line and does nothing when none was
    /// given. The file is opened and closed on each call.
    /// </summary>
    public static void SaveToFile(string dataToSave)
    {
        if (!string.IsNullOrEmpty(outFileName))
        {
            File.AppendAllText(outFileName, dataToSave + Environment.NewLine);
        }
    }

    /// <summary>
    /// Rebuilds the readable result file from the whole SIME file after each new result. Every line
    /// is parsed and the list is sorted with SimeResults' own ordering. A header is written
    /// whenever the class changes, and runners with equal times share a place. It runs only when
    /// result_file is set and the SIME file exists, and it overwrites result_file each time.
    /// </summary>
    static void SaveLocalResultFile()
    {
        if (!string.IsNullOrEmpty(SimeReader.simeConf.result_file) && File.Exists(SimeReader.simeConf.sime_file))
        {
            List<SPORTidentComponent.Models.SimeResults> sresults = new();
            using (StreamReader sr2 = new(SimeReader.simeConf.sime_file))
            {
                while (sr2.Peek() >= 0)
                {
                    string? ln = sr2.ReadLine();
                    sresults.Add(new SPORTidentComponent.Models.SimeResults(ln));
                }
            }
            sresults.Sort();
            string className = string.Empty;
            int classpos = 0;
            string placeText = string.Empty;
            int ptime = -1;
            StringBuilder sb = new();
            foreach (var sr in sresults)
            {
                // A class header is written wherever the class name differs from the previous line
                // of the sorted list, and the place count and tie time restart there.
                if (className != sr.Runner.RaceClass)
                {
                    classpos = 0;
                    className = sr.Runner.RaceClass;
                    _ = sb.AppendLine($"** {className} **");
                    ptime = -1;
                }
                classpos++;
                // Places follow the running count but repeat for ties, so times 100, 100, 150 give
                // places 1, 1, 3.
                if (ptime != sr.Result.ResultTime)
                {
                    placeText = classpos.ToString();
                    ptime = sr.Result.ResultTime;
                }
                // Times outside 0..STATUSKOEF get no place; this includes the 300000000 that
                // SaveSimeResult writes for a missing or invalid finish.
                if (sr.Result.ResultTime < 0 || sr.Result.ResultTime > SPORTidentComponent.SPORTidentCommon.STATUSKOEF)
                {
                    placeText = string.Empty;
                }
                // Columns: place right-aligned in 3 characters, time left-aligned in 11, then
                // first name, upper-cased last name and club in brackets; null names print as
                // empty.
                _ = sb.AppendLine($"{placeText,3} {SPORTidentComponent.SPORTidentCommon.IntResToHMS(sr.Result.ResultTime, true, SPORTidentComponent.SPORTidentCommon.SimeFileNoTimeFormat.txt),-11} {sr.Runner.FirstName ?? ""} {(sr.Runner.LastName ?? "").ToUpper()} ({sr.Runner.ClubName ?? ""}) ");
            }
            File.WriteAllText(SimeReader.simeConf.result_file, sb.ToString());
        }
    }
}
