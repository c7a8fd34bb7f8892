// Stand-in for the NFC punch-timing device that viipar drives over a serial port. It is not part of
// the program: it opens a pseudo-terminal, links its slave side to the path given as the first
// argument, answers the program's frames from its own state and clock, and sends punch frames for
// the lines typed on its standard input.
using System.Globalization;
using System.Runtime.InteropServices;

namespace ViiparDevice;

internal static class Program
{
    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);

    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;

    private static int master;
    private static readonly object sendLock = new();
    private static byte mode = 1;
    private static byte control = 1;
    private static byte beep = 1;
    private static int battery = 3330;
    private static TimeSpan clockOffset = TimeSpan.Zero;
    private static readonly List<(byte Control, byte Mode, byte[] Id, int Time)> memory = new();

    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("ViiparDevice <link path>");
            return 1;
        }
        string link = Path.GetFullPath(args[0]);
        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        {
            Console.WriteLine($"pty error {Marshal.GetLastWin32Error()}");
            return 1;
        }
        string slaveName = Marshal.PtrToStringAnsi(ptsname(master))!;
        // Kept open so that reads on the master don't fail while no program has the slave open.
        int slave = open(slaveName, O_RDWR | O_NOCTTY);
        byte[] termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        File.Delete(link);
        File.CreateSymbolicLink(link, slaveName);
        Console.WriteLine(link);

        new Thread(ReadFrames) { IsBackground = true }.Start();
        string? line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "q")
        {
            try
            {
                TypedLine(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or OverflowException)
            {
                Console.WriteLine("?? " + e.Message);
            }
        }
        File.Delete(link);
        return 0;
    }

    private static DateTime Clock => DateTime.Now + clockOffset;

    private static int Hundredths(DateTime t) => (int)(t.TimeOfDay.Ticks / 100000);

    private static byte[] Time3(int hundredths) => new[] { (byte)hundredths, (byte)(hundredths >> 8), (byte)(hundredths >> 16) };

    private static int ParseTime(string s) => (int)(TimeSpan.Parse(s, CultureInfo.InvariantCulture).Ticks / 100000);

    /// <summary>
    /// An id as viipar prints it, "04-A1-B2-C3-D4-E5-F6-07", in the reverse order the device sends.
    /// </summary>
    private static byte[] ParseId(string s)
    {
        byte[] id = Convert.FromHexString(s.Replace("-", ""));
        if (id.Length != 8)
            throw new FormatException("an id has 8 bytes");
        Array.Reverse(id);
        return id;
    }

    private static void Send(params byte[][] parts)
    {
        byte[] payload = parts.SelectMany(p => p).ToArray();
        byte[] frame = new byte[] { 0x2A, (byte)payload.Length }.Concat(payload).ToArray();
        SendRaw(frame);
    }

    private static void SendRaw(byte[] frame)
    {
        lock (sendLock)
        {
            write(master, frame, frame.Length);
            Console.WriteLine(">> " + BitConverter.ToString(frame));
        }
    }

    private static void TypedLine(string[] words)
    {
        if (words.Length == 0)
            return;
        switch (words[0])
        {
            case "D":
            case "P":
                byte[] id = ParseId(words[1]);
                DateTime now = Clock;
                lock (memory)
                    memory.Add((control, mode, id, Hundredths(now)));
                Send(new[] { (byte)words[0][0], control, mode }, id, new byte[] { 0 }, System.Text.Encoding.ASCII.GetBytes(now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)));
                break;
            case "B":
                Send(new[] { (byte)'B', control, mode }, ParseId(words[1]), new byte[4], Time3(ParseTime(words[3])), new[] { byte.Parse(words[2]) });
                break;
            case "A":
                var punches = words.Skip(2).Select(w => w.Split('=')).SelectMany(p => Time3(ParseTime(p[1])).Append(byte.Parse(p[0]))).ToArray();
                Send(new[] { (byte)'A', control, mode }, ParseId(words[1]), new byte[] { 0, 0, (byte)(4 + punches.Length), 0 }, punches);
                break;
            case "x":
                SendRaw(Convert.FromHexString(string.Concat(words.Skip(1))));
                break;
            default:
                Console.WriteLine("?? D|P <id>, B <id> <control> <hh:mm:ss.cc>, A <id> <control>=<hh:mm:ss.cc> ..., x <hex bytes>, q");
                break;
        }
    }

    /// <summary>
    /// Reads the program's frames, 0x21, length, payload, and answers each one.
    /// </summary>
    private static void ReadFrames()
    {
        List<byte> buffer = new();
        byte[] chunk = new byte[256];
        while (true)
        {
            nint n = read(master, chunk, chunk.Length);
            if (n <= 0)
            {
                Thread.Sleep(50);
                continue;
            }
            buffer.AddRange(chunk.Take((int)n));
            while (buffer.Count > 0 && buffer[0] != 0x21)
                buffer.RemoveAt(0);
            while (buffer.Count >= 2 && buffer.Count >= 2 + buffer[1])
            {
                byte[] frame = buffer.Take(2 + buffer[1]).ToArray();
                buffer.RemoveRange(0, frame.Length);
                Console.WriteLine("<< " + BitConverter.ToString(frame));
                Answer(frame[2..]);
            }
        }
    }

    private static void Answer(byte[] msg)
    {
        switch (msg.Length == 0 ? 0 : (char)msg[0])
        {
            case 'c' when msg.Length == 1:
                DateTime now = Clock;
                int mempos;
                lock (memory)
                    mempos = 16 * memory.Count;
                Send(new[] { (byte)'C', mode, control, beep, (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.DayOfWeek, (byte)now.Hour, (byte)now.Minute, (byte)now.Second, (byte)(now.Millisecond / 10), (byte)mempos, (byte)(mempos >> 8) }, BitConverter.GetBytes(battery));
                break;
            case 'C' when msg.Length == 12:
                mode = msg[1];
                control = msg[2];
                beep = msg[3];
                clockOffset = new DateTime(2000 + msg[4], msg[5], msg[6], msg[8], msg[9], msg[10]) - DateTime.Now;
                Send(new[] { (byte)'O' });
                break;
            case 'm' when msg.Length == 1:
                lock (memory)
                    foreach (var p in memory)
                        Send(new[] { (byte)'M', p.Control, p.Mode }, p.Id, new byte[] { 0 }, Time3(p.Time));
                Send(new[] { (byte)'M' });
                break;
            case 'e' when msg.Length == 1:
                lock (memory)
                    memory.Clear();
                Send(new[] { (byte)'O' });
                break;
            default:
                Send(new[] { (byte)'E' });
                break;
        }
    }
}
