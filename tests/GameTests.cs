using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts the game folder's game with the host as the README does, types the host's
// commands into it and reads what the game prints, the sound device's lines included.
public class GameTests
{
    private static readonly string GameFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../game"));

    private static Process Start(string folder)
    {
        ProcessStartInfo start = new ProcessStartInfo("/bin/sh", "-c \"exec ./GTA5 RagePluginHook.exe 2>&1\"");
        start.WorkingDirectory = folder;
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        return Process.Start(start);
    }

    private static string Play(string commands)
    {
        using (Process game = Start(GameFolder))
        {
            game.StandardInput.Write(commands.Replace(";", "\n") + "\nquit\n");
            game.StandardInput.Close();
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void LoadingThePluginLogsAndShowsHelp()
    {
        string output = Play("");

        Assert.Contains("[log] UFO Event Plugin caricato.", output);
        Assert.Contains("[help] I WANT TO BELIEVE", output);
    }
}
