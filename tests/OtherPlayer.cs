using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Example;

namespace Tests;

/// <summary>A second player: another process of the example host, with its own game folder and
/// Steam user, driven through its console while this process's game keeps running.</summary>
public sealed class OtherPlayer : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _out = new();

    public OtherPlayer(string name, ulong steamId, string args = "")
    {
        string dir = Path.Combine(Game.Root, name);
        Directory.CreateDirectory(dir);
        var info = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" {args}")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        info.Environment["STEAM_USER_ID"] = steamId.ToString();
        info.Environment["STEAM_USER_NAME"] = name;
        info.Environment["STEAM_SHARE_DIR"] = Game.SteamDir;
        _process = Process.Start(info);
        _process.OutputDataReceived += (_, e) => { lock (_out) _out.Append(e.Data).Append('\n'); };
        _process.BeginOutputReadLine();
    }

    public string Output { get { lock (_out) return _out.ToString(); } }

    public void Do(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>Waits, running this process's game meanwhile, until the other prints the text.</summary>
    public bool WaitFor(string text, float seconds = 20f) => Game.Until(() => Output.Contains(text), seconds);

    /// <summary>The other player's screen as its dump prints it, once it shows the text.</summary>
    public bool ScreenShows(string text, float seconds = 20f) => ScreenMatches(s => s.Contains(text), seconds);

    public bool ScreenMatches(Func<string, bool> test, float seconds = 20f)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            int from = Output.Length;
            Do("screen");
            if (!Game.Until(() => Output.IndexOf("-- World --", from, StringComparison.Ordinal) >= 0, 5f)) return false;
            if (test(Output.Substring(from))) return true;
        }
        return false;
    }

    /// <summary>Stops the process where it is, as a game that hangs would, and lets it go on.</summary>
    public void Stop() => Process.Start("kill", $"-STOP {_process.Id}").WaitForExit();
    public void Resume() => Process.Start("kill", $"-CONT {_process.Id}").WaitForExit();

    public void Dispose()
    {
        Resume();
        try { Do("quit"); _process.WaitForExit(5000); } catch { }
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
