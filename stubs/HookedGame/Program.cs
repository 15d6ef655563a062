// Stand-in for a hooked game: the overlay inside a game and the in-session config center, which
// on Windows live in other programs that HookLib's PluginHook talks to. For the name and folder on
// its command line it sends HookLib's requests over Local\ELVAVEL_GamePlus_HookClient_Pipe_<session>
// and prints the replies and every update packet HookLib pushes to it.
// Usage: HookedGame.exe <name> <folder> [command ...]; without commands it reads them from
// standard input, one a line:
//   init [version]   controller INITIALIZE with this process id and its application info
//   show | hide      OVERLAY_UPDATE: show or hide the video overlay
//   center           config center INITIALIZE, then serve the center's update pipe
//   hotkey <pid> [n] config center HOTKEYEVENT for hotkey n aimed at the game with process id pid
//   uncenter         config center UNINITIALIZE
//   uninit           controller UNINITIALIZE
//   sleep <ms>       wait
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Turns its command words into requests: a word starting with a digit is an argument for the
/// command before it, and a missing argument takes the default passed to Next. Send opens a new
/// connection for every request, writes a 32-byte header of id, header size, process id, command
/// and content size, then reads a reply header whose low bit is the result and whose upper bits are
/// the error. When init gets at least 128 bytes back, or center any content, the reply is printed
/// and ServePipe starts a background thread that takes one update per connection on the game's or
/// the center's pipe and prints it by type. These threads end when Main returns, so a sleep after
/// init or center keeps the program alive long enough to see pushed updates.
/// </summary>
static class HookedGame
{
    static readonly Guid GamePlusId = new Guid("{F8A028D2-7641-40AF-8B35-ADEF1D8D8236}");
    static readonly int Session = Process.GetCurrentProcess().SessionId;
    static readonly uint Pid = (uint)Process.GetCurrentProcess().Id;
    const int HeaderSize = 32, AppInfoSize = 2096, OverlayInfoSize = 12, VideoOverlay = 1 << 16;
    const uint CenterInitialize = 0, CenterUninitialize = 1, CenterHotkey = 2, Initialize = 0x1000, Uninitialize = 0x1001, OverlayUpdate = 0x1003;
    static readonly string[] UpdateTypes = { "", "in-game config", "center config", "hotkey event", "move event", "video viewer" };

    static string _name, _folder;

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: HookedGame.exe <name> <folder> [command ...]");
            return 1;
        }
        _name = args[0];
        _folder = args[1];
        Console.WriteLine("Game {0} is process {1}", _name, Pid);

        IEnumerable<string> commands = args.Length > 2 ? args.Skip(2) : ReadLines();
        var words = new Queue<string>(commands.SelectMany(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
        while (words.Count > 0)
        {
            var command = words.Dequeue();
            string Next(string fallback) => words.Count > 0 && !IsCommand(words.Peek()) ? words.Dequeue() : fallback;
            switch (command)
            {
                case "init": SendInitialize(Next("1.0.0.0")); break;
                case "show": SendOverlay(true); break;
                case "hide": SendOverlay(false); break;
                case "center": SendCenterInitialize(); break;
                case "hotkey": SendHotkey(uint.Parse(Next("0")), uint.Parse(Next("0"))); break;
                case "uncenter": Send(CenterUninitialize, new byte[0]); break;
                case "uninit": Send(Uninitialize, new byte[0]); break;
                case "sleep": Thread.Sleep(int.Parse(Next("1000"))); break;
                default: Console.WriteLine("Unknown command " + command); break;
            }
        }
        return 0;
    }

    static bool IsCommand(string word) => !char.IsDigit(word[0]);

    static IEnumerable<string> ReadLines()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
            yield return line;
    }

    static void SendInitialize(string version)
    {
        var info = new MemoryStream();
        var w = new BinaryWriter(info);
        var v = Version.Parse(version);
        w.Write((uint)AppInfoSize);
        w.Write(0u);
        w.Write(Field(_name, 520));
        w.Write(Field(_folder, 520));
        w.Write(Field("", 1024));
        w.Write(Environment.Is64BitProcess ? 1 : 0);
        w.Write(0);
        foreach (var part in new[] { v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0) })
            w.Write(part);

        var reply = Send(Initialize, info.ToArray());
        if (reply.Length >= 128)
        {
            Print(1, reply.Take(120).ToArray());
            ServePipe(@"Local\ELVAVEL_GamePlus_HookController_Pipe_" + Pid);
        }
    }

    static void SendOverlay(bool isShown)
    {
        var content = BitConverter.GetBytes((uint)OverlayInfoSize).Concat(BitConverter.GetBytes(VideoOverlay)).Concat(BitConverter.GetBytes(isShown ? 1 : 0)).ToArray();
        Send(OverlayUpdate, content);
    }

    static void SendCenterInitialize()
    {
        var reply = Send(CenterInitialize, new byte[0]);
        if (reply.Length > 0)
        {
            Print(2, reply);
            ServePipe(@"Local\ELVAVEL_GamePlus_HookConfigCenter_Pipe_" + Session + "_" + Pid);
        }
    }

    static void SendHotkey(uint target, uint hotkey)
    {
        var content = new byte[16];
        BitConverter.GetBytes(hotkey).CopyTo(content, 0);
        BitConverter.GetBytes(target).CopyTo(content, 4);
        BitConverter.GetBytes(1u).CopyTo(content, 8);
        Send(CenterHotkey, content);
    }

    /// <summary>
    /// Sends one request on a new connection and returns the reply's content.
    /// </summary>
    static byte[] Send(uint command, byte[] content)
    {
        using (var pipe = new NamedPipeClientStream(".", @"Local\ELVAVEL_GamePlus_HookClient_Pipe_" + Session, PipeDirection.InOut))
        {
            pipe.Connect(5000);
            var w = new BinaryWriter(pipe);
            w.Write(GamePlusId.ToByteArray());
            w.Write((uint)HeaderSize);
            w.Write(Pid);
            w.Write(command);
            w.Write((uint)content.Length);
            w.Write(content);
            w.Flush();

            var r = new BinaryReader(pipe);
            r.ReadBytes(16);
            r.ReadUInt32();
            uint resultAndError = r.ReadUInt32(), type = r.ReadUInt32(), size = r.ReadUInt32();
            bool result = (resultAndError & 1) != 0;
            Console.WriteLine("Reply to 0x{0:X}: {1}, error 0x{2:X}", command, command == Initialize ? (result ? "allowed" : "refused") : "result " + result, resultAndError >> 1);
            return r.ReadBytes((int)size);
        }
    }

    static void ServePipe(string name)
    {
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 4);
        new Thread(() =>
        {
            while (true)
            {
                server.WaitForConnection();
                try
                {
                    var r = new BinaryReader(server);
                    r.ReadBytes(16);
                    r.ReadUInt32();
                    r.ReadUInt32();
                    uint type = r.ReadUInt32(), size = r.ReadUInt32();
                    Print(type, r.ReadBytes((int)size), "Update: ");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Bad update: " + ex.Message);
                }
                server.Disconnect();
            }
        }) { IsBackground = true }.Start();
    }

    static void Print(uint type, byte[] data, string prefix = "")
    {
        var text = new StringBuilder(prefix + (type < UpdateTypes.Length ? UpdateTypes[type] : "type " + type));
        if (type == 1)
        {
            ulong flags = BitConverter.ToUInt64(data, 0);
            var groups = new[] { "fps", "clock", "timer", "", "video" }.Where((g, i) => (flags & (1UL << i)) != 0 && g != "");
            text.AppendFormat(": groups [{0}], timer {1}, font {2} {3}, colour {4:X8}, background {5:X8} width {6} transparency {7}, border {8} {9:X8}",
                string.Join(" ", groups), TimeSpan.FromMilliseconds(BitConverter.ToDouble(data, 8)), Encoding.Unicode.GetString(data, 24, 64).TrimEnd('\0'),
                BitConverter.ToInt32(data, 88), BitConverter.ToInt32(data, 92), BitConverter.ToInt32(data, 104), BitConverter.ToInt32(data, 96),
                BitConverter.ToInt32(data, 108), BitConverter.ToInt32(data, 112), BitConverter.ToInt32(data, 116));
        }
        else if (type == 2)
        {
            int count = BitConverter.ToInt32(data, 0), offset = 8;
            text.Append(": hotkeys");
            for (int i = 0; i < count; i++, offset += 16)
            {
                var keys = Enumerable.Range(0, BitConverter.ToInt32(data, offset + 4)).Select(k => BitConverter.ToUInt16(data, offset + 8 + 2 * k));
                text.AppendFormat(" {0:X}=[{1}]", BitConverter.ToUInt32(data, offset), string.Join("+", keys));
            }
            int urlLength = BitConverter.ToInt32(data, offset + 20);
            text.AppendFormat(", video {0}, viewers {1}, size {2}x{3}, transparency {4}, url {5}",
                BitConverter.ToInt32(data, offset) != 0 ? "on" : "off", BitConverter.ToUInt32(data, offset + 4), BitConverter.ToInt32(data, offset + 8),
                BitConverter.ToInt32(data, offset + 12), BitConverter.ToInt32(data, offset + 16), Encoding.Unicode.GetString(data, offset + 32, urlLength * 2).TrimEnd('\0'));
        }
        else if (type == 3 || type == 4)
            text.AppendFormat(": id {0} for process {1}", BitConverter.ToUInt32(data, 0), BitConverter.ToUInt32(data, 4));
        else if (type == 5)
            text.AppendFormat(": video {0}, viewers {1}", data[0] != 0 ? "on" : "off", BitConverter.ToUInt32(data, 4));
        Console.WriteLine(text);
    }

    static byte[] Field(string text, int size)
    {
        var field = new byte[size];
        var bytes = Encoding.Unicode.GetBytes(text);
        Buffer.BlockCopy(bytes, 0, field, 0, Math.Min(bytes.Length, size));
        return field;
    }
}
