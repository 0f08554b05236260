/*
 * Drives the host end to end. Each test feeds it a script of commands, with semicolons standing
 * for line breaks and quit appended, reads all output once the host exits, and checks the text the
 * host and the plug-in print. Statuses cuts that text into parts by status command, and
 * UfoPosition reads the object's coordinates out of one part. Times in the scripts are game
 * milliseconds, which advance in 20 ms frames only while a key or wait command runs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Each test starts the game folder's game with the host as the README does, types the host's
// commands into it and reads what the game prints, the sound device's lines included.
public class GameTests
{
    /// <summary>
    /// Resolved four folders up from the test assembly's base directory. All tests but the
    /// missing-music one play in this folder itself, so they share its files.
    /// </summary>
    private static readonly string GameFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../game"));

    private static Process Start(string folder)
    {
        // exec replaces the shell with the game process, so the Process handle and its pipes
        // belong to the game, and 2>&1 merges standard error into the output that is read.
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
            // Closing standard input after quit lets ReadToEnd finish: the host leaves its loop on
            // quit or at end of input, unloads the plug-ins and exits.
            game.StandardInput.Write(commands.Replace(";", "\n") + "\nquit\n");
            game.StandardInput.Close();
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            return output;
        }
    }

    // The output cut at each status: part i ends with the i-th status.
    private static string[] Statuses(string output)
    {
        // Splitting at the line break before each status's time line leaves part 0 with everything
        // printed before the first status. Part i then holds the i-th status plus all output up to
        // the next one, with its leading "time " removed.
        return output.Split(new[] { "\ntime " }, StringSplitOptions.None);
    }

    private static int Count(string text, string word)
    {
        // Counts non-overlapping occurrences from the length removed: a text holding "ab" three
        // times shrinks by 6 characters, and 6 / 2 gives 3.
        return (text.Length - text.Replace(word, "").Length) / word.Length;
    }

    private static float[] UfoPosition(string status)
    {
        Match match = Regex.Match(status, @"object p_spinning_anus_s at (\S+) (\S+) (\S+)");
        Assert.True(match.Success, "no UFO in: " + status);
        // Invariant culture matches the invariant F2 format the host uses to print positions.
        return new[] { 1, 2, 3 }.Select(i => float.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void LoadingThePluginLogsAndShowsHelp()
    {
        string output = Play("");

        Assert.Contains("[log] UFO Event Plugin caricato.", output);
        Assert.Contains("[help] I WANT TO BELIEVE", output);
    }

    [Fact]
    public void RightControlOnFootBringsTheUfoOverThePlayerThenItRisesAndGoes()
    {
        // parts[1] is the first status plus the output of the 12 s wait after it, so the
        // device-closed check on it covers that wait. parts[3] is the last status.
        string[] parts = Statuses(Play("key RControlKey;wait 7000;status;wait 12000;status;wait 8000;status"));

        Assert.Contains("[winmm] device open", parts[0]);
        Assert.Contains("object p_spinning_anus_s at 0.00 0.00 15.00", parts[1]);
        Assert.Contains("animation anim@heists@ornate_bank@thermal_charge/cover_eyes_loop", parts[1]);
        Assert.Equal(4, Count(parts[1], "spot light at"));
        // Only light lines print "color", so ten lights of that colour were drawn in that frame,
        // and four of them were spot lights.
        Assert.Equal(10, Count(parts[1], "color 100 255 100"));
        float[] rising = UfoPosition(parts[2]);
        Assert.True(rising[0] == 0 && rising[1] == 0 && rising[2] > 100, "not rising: " + parts[2]);
        Assert.Contains("animation none", parts[2]);
        Assert.Contains("[winmm] device closed", parts[1]);
        Assert.DoesNotContain("object", parts[3]);
    }

    [Fact]
    public void RightControlInAVehicleCirclesItAndPushesABystanderAway()
    {
        // The player starts at 0 0 0 and the vehicle appears there, with the bystander 100 m along
        // X. The statuses are 2.5 s apart.
        string output = Play("vehicle;ped 100 0 0;key RControlKey;wait 2400;status;wait 2500;status;wait 2500;status;wait 2500;status;wait 15000;status");
        string[] parts = Statuses(output);

        float[] last = null;
        for (int i = 1; i <= 4; i++)
        {
            float[] ufo = UfoPosition(parts[i]);
            // Around the vehicle at 0 0 0, well off its roof, a new place each time.
            Assert.True(Math.Sqrt(ufo[0] * ufo[0] + ufo[1] * ufo[1]) > 50 && ufo[2] > 10, "not circling: " + parts[i]);
            if (last != null) Assert.True(Math.Abs(ufo[0] - last[0]) + Math.Abs(ufo[1] - last[1]) > 30, "not moving on: " + parts[i]);
            last = ufo;
            Assert.DoesNotContain("color 100 255 100", parts[i]);
        }
        // The bystander is still listed, so the absence of its starting line means it has been
        // moved.
        Assert.DoesNotContain("ped at 100.00 0.00 0.00", parts[4]);
        Assert.DoesNotContain("object", parts[5]);
        Assert.Equal(1, Count(output, "[winmm] device open"));
        // No close may appear before the last status. The last part is left out because it also
        // holds what quitting prints.
        Assert.DoesNotContain("device closed", output.Substring(0, output.LastIndexOf("\ntime ")));
    }

    [Fact]
    public void LeavingTheVehicleWhileItCirclesKeepsItCirclingThePlayer()
    {
        string[] parts = Statuses(Play("vehicle;key RControlKey;wait 3000;leave;wait 2500;status;wait 2500;status"));

        float[] before = UfoPosition(parts[1]);
        float[] after = UfoPosition(parts[2]);
        Assert.True(Math.Abs(after[0] - before[0]) + Math.Abs(after[1] - before[1]) > 30, "not moving on: " + parts[2]);
    }

    [Fact]
    public void ASecondEventInAVehicleStopsTheFirstOnesMusic()
    {
        string output = Play("vehicle;key RControlKey;wait 25000;key RControlKey;wait 1000;status");

        string[] opens = output.Split(new[] { "[winmm] device open" }, StringSplitOptions.None);
        // Three pieces means exactly two opens, and the close must fall between them.
        Assert.Equal(3, opens.Length);
        Assert.Contains("[winmm] device closed", opens[1]);
    }

    [Fact]
    public void NightNearFortZancudoBringsTheUfo()
    {
        Assert.Contains("[notification] FIGHT THE FUTURE", Play("goto -2360 3110 32;clock 23;wait 600000"));
    }

    [Fact]
    public void MissingMusicFileStopsTheEventUntilItIsBack()
    {
        string folder = Path.Combine(Path.GetTempPath(), "ufo-game-" + Guid.NewGuid());
        // A copy in the temp folder lets the music file be moved away without touching the shared
        // game folder.
        Process.Start("cp", "-r " + GameFolder + " " + folder).WaitForExit();
        string music = Path.Combine(folder, "plugins/ufomusico/ufomusic.wav");
        File.Move(music, music + ".away");
        try
        {
            using (Process game = Start(folder))
            {
                game.StandardInput.Write("key RControlKey\nwait 7000\nstatus\nstatus\n");
                string missing = "";
                // The game keeps running, so lines are read one at a time. A second time line
                // marks that the first status, object lines included, has been printed in full.
                while (Count(missing, "\ntime ") < 2)
                {
                    missing += "\n" + game.StandardOutput.ReadLine();
                }
                // The file is put back while the same host keeps running, so the second press
                // checks that the plug-in looks for the file again.
                File.Move(music + ".away", music);
                game.StandardInput.Write("key RControlKey\nwait 7000\nstatus\nquit\n");
                game.StandardInput.Close();
                string back = game.StandardOutput.ReadToEnd();
                game.WaitForExit();

                Assert.Contains("[notification] File audio non trovato: " + music, missing);
                Assert.DoesNotContain("object", missing);
                Assert.Contains("[winmm] device open", back);
                Assert.Contains("object p_spinning_anus_s", back);
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void UnloadDuringAnEventRemovesTheUfo()
    {
        // parts[2] is the status printed right after unload, and parts[3] the one printed after 20
        // s more of frames.
        string[] parts = Statuses(Play("key RControlKey;wait 6000;status;unload;status;wait 20000;status"));

        Assert.Contains("object p_spinning_anus_s", parts[1]);
        Assert.DoesNotContain("object", parts[2]);
        Assert.DoesNotContain("light", parts[3]);
        Assert.DoesNotContain("notification", parts[2] + parts[3]);
    }

    [Theory]
    [InlineData(2, 0, true)]
    [InlineData(3, 0, false)]
    [InlineData(23, 201, false)]
    public void NightVisitNeedsTheNightWindowAndTheZone(int hour, int eastOfTheCentre, bool comes)
    {
        // eastOfTheCentre shifts X from -2360. A point 201 m east at hour 23 must get no visit,
        // and hour 2 must still get one while hour 3 does not.
        string output = Play("goto " + (eastOfTheCentre - 2360) + " 3110 32;clock " + hour + ";wait 600000");

        Assert.Equal(comes, output.Contains("FIGHT THE FUTURE"));
    }

    [Fact]
    public void NightVisitComesOncePerNight()
    {
        // parts[0] covers 20 minutes of the night of day 5. parts[1] covers noon and then night on
        // day 6, which must bring exactly one more visit.
        string[] parts = Statuses(Play("goto -2360 3110 32;clock 23 5;wait 1200000;status;clock 12 6;wait 6000;clock 23 6;wait 600000;status"));

        Assert.Equal(1, Count(parts[0], "[winmm] device open"));
        Assert.Equal(1, Count(parts[1], "[winmm] device open"));
    }

    [Fact]
    public void SecondPressDuringAnEventStartsNoSecondUfo()
    {
        // The second press comes 3 s into the first event, and the single status must list just
        // one object and one device opening.
        string output = Play("key RControlKey;wait 3000;key RControlKey;wait 3000;status");

        Assert.Equal(1, Count(output, "object p_spinning_anus_s"));
        Assert.Equal(1, Count(output, "[winmm] device open"));
    }
}
