using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using TorneNia;

/// <summary>
/// Makes the console's calls to HookLib over the OSDP pipe: reads the settings, turns on the
/// groups named (fps, clock, timer, video) in the profile at the given index, writes it and
/// executes it. Usage: ActivateProfile.exe index [fps] [clock] [timer] [video]
/// </summary>
public static class ActivateProfile
{
    static ushort _serial;

    public static void Main(string[] args)
    {
        var settings = (ProfileSettings<GamePlusProfile>)Call(OSDP.COMMAND_SETTINGS_INITIAL, null)[0];
        var id = settings.IdList[int.Parse(args[0])];
        var profile = settings.Profiles[id.Id];
        profile.IsFpsCounterEnabled = args.Contains("fps");
        profile.IsCurrentTimeEnabled = args.Contains("clock");
        profile.IsTimerEnabled = args.Contains("timer");
        profile.IsVideoEnabled = args.Contains("video");
        Call(OSDP.COMMAND_PROFILE_WRITE, profile);
        Call(OSDP.COMMAND_PROFILE_EXECUTE, profile.Id);
        Console.WriteLine("Executed {0} ({1})", id.Name, id.Id);
    }

    static object[] Call(ushort command, object data)
    {
        using (var pipe = new NamedPipeClientStream(".", "\\Local\\ELVAVEL_GamePlus_Pipe_" + Process.GetCurrentProcess().SessionId, PipeDirection.InOut))
        {
            pipe.Connect(1000);
            OSDPClient.Handle(pipe, new OSDP.OSDPHeader(OSDP.FEATURE_GAMEPLUS, command, _serial++), data == null ? null : new[] { data }, out _, out var reply);
            return reply;
        }
    }
}
