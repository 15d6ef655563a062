// Stand-in for BRIVERIAHookService, the hook service that HookLib's HookClient registers with on
// Windows. It serves the pipe BRIVERIAHookServiceClientPipe with the request and reply layout that
// HookClient writes and reads, keeps the clients that connected, and answers CONNECT with its own
// process id and the default allow and deny lists named on its command line.
// Usage: HookService.exe <default allow list> <default deny list>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

/// <summary>
/// Runs a loop that accepts one client at a time on the pipe, reads a 16-byte header and a
/// fixed-size request, and writes one reply before disconnecting; a bad signature or header size is
/// logged and the client dropped. Clients are kept as client id plus process id, so a second
/// CONNECT or a DISCONNECT of an unknown pair gives an error code, which the reply shifts left one
/// bit above a success flag.
/// </summary>
static class HookService
{
    const string PipeName = "BRIVERIAHookServiceClientPipe";
    const uint Signature = 0xE13248FC;
    const int HeaderSize = 16, MaxPath = 520, RequestInfoSize = 4 + 4 + 16 + MaxPath * 2, ReplyInfoSize = 4 + 4 + 8 + MaxPath * 2;
    const ushort Connect = 1, Disconnect = 2, UpdateAllowList = 3;
    const uint NoError = 0, NotSupportedVersion = 2, NotSupportedCommand = 3, NotSupportedClient = 0x1000,
        ConnectedClient = 0x1002, NotConnectedClient = 0x1003;

    static readonly HashSet<string> Clients = new HashSet<string>();

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: HookService.exe <default allow list> <default deny list>");
            return 1;
        }
        string allowList = Path.GetFullPath(args[0]), denyList = Path.GetFullPath(args[1]);
        Console.WriteLine("HookService {0} serves {1}", Process.GetCurrentProcess().Id, PipeName);

        using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4))
        {
            while (true)
            {
                pipe.WaitForConnection();
                try
                {
                    Serve(new BinaryReader(pipe), new BinaryWriter(pipe), allowList, denyList);
                    pipe.Flush();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Bad request: " + ex.Message);
                }
                pipe.Disconnect();
            }
        }
    }

    static void Serve(BinaryReader r, BinaryWriter w, string allowList, string denyList)
    {
        uint signature = r.ReadUInt32(), size = r.ReadUInt32();
        ushort service = r.ReadUInt16(), command = r.ReadUInt16(), version = r.ReadUInt16(), contentSize = r.ReadUInt16();
        if (signature != Signature || size != HeaderSize)
            throw new InvalidDataException("invalid header");

        uint processId = 0;
        Guid clientId = Guid.Empty;
        string paths = "";
        if (contentSize == RequestInfoSize && version == 1)
        {
            r.ReadUInt32();
            processId = r.ReadUInt32();
            clientId = new Guid(r.ReadBytes(16));
            paths = Text(r.ReadBytes(MaxPath)) + ", " + Text(r.ReadBytes(MaxPath));
        }
        else
        {
            r.ReadBytes(contentSize);
        }

        string client = clientId + "/" + processId;
        uint error;
        if (service != 0)
            error = NotSupportedClient;
        else if (version != 1 || contentSize != RequestInfoSize)
            error = NotSupportedVersion;
        else if (command == Connect)
            error = Clients.Add(client) ? NoError : ConnectedClient;
        else if (command == Disconnect)
            error = Clients.Remove(client) ? NoError : NotConnectedClient;
        else if (command == UpdateAllowList)
            error = Clients.Contains(client) ? NoError : NotConnectedClient;
        else
            error = NotSupportedCommand;
        Console.WriteLine("Command {0} from client {1} ({2}): error 0x{3:X}", command, client, paths, error);

        bool connected = command == Connect && error == NoError;
        w.Write(Signature);
        w.Write((uint)HeaderSize);
        w.Write((error << 1) | (error == NoError ? 1u : 0u));
        w.Write((ushort)1);
        w.Write((ushort)(connected ? ReplyInfoSize : 0));
        if (connected)
        {
            var self = Process.GetCurrentProcess();
            w.Write((uint)ReplyInfoSize);
            w.Write((uint)self.Id);
            w.Write(self.Handle.ToInt64());
            w.Write(Field(allowList));
            w.Write(Field(denyList));
        }
        w.Flush();
    }

    static string Text(byte[] field) => Encoding.Unicode.GetString(field).TrimEnd('\0');

    static byte[] Field(string text)
    {
        var field = new byte[MaxPath];
        var bytes = Encoding.Unicode.GetBytes(text);
        Buffer.BlockCopy(bytes, 0, field, 0, Math.Min(bytes.Length, MaxPath));
        return field;
    }
}
