// Stand-in for the host program, RAGE Plugin Hook running in GTA V: it loads the plug-ins of the
// game folder as the host does, then runs a game loop of fixed frames driven by commands typed on
// standard input, one a line (see the README).
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Rage;

/// <summary>
/// Runs each plug-in whose EntryPoint type has a public static Main in a fiber, then moves game
/// time only in fixed 20 ms frames that key and wait commands step, so nothing happens between
/// typed lines, unlike the game, which runs on by itself in real time.
/// </summary>
internal static class Program
{
    internal const uint FrameMs = 20;

    private static void Main()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // The game has been running for a while when the host loads plug-ins.
        Game.GameTime = 60000;
        Game.LocalPlayer.Character = new Ped();
        World.peds.Add(Game.LocalPlayer.Character);

        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins"), "*.dll"))
        {
            Type entryPoint = Assembly.LoadFrom(file).GetType("EntryPoint");
            MethodInfo main = entryPoint == null ? null : entryPoint.GetMethod("Main", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (main != null)
            {
                GameFiber.StartNew((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), main));
            }
        }
        RunFrame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            try
            {
                RunCommand(words);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
        // Leaving the game unloads the plug-ins.
        Unload();
    }

    private static void Unload()
    {
        foreach (GameFiber fiber in GameFiber.all.ToArray())
        {
            fiber.Abort();
        }
        GameFiber.all.Clear();
        Console.WriteLine("plug-ins unloaded");
    }

    private static void RunFrame()
    {
        Game.GameTime += FrameMs;
        // A fiber started in this frame also runs in it.
        for (int i = 0; i < GameFiber.all.Count; i++)
        {
            GameFiber fiber = GameFiber.all[i];
            if (fiber.IsAlive && fiber.wakeTime <= Game.GameTime) fiber.Resume();
        }
        GameFiber.all.RemoveAll(fiber => !fiber.IsAlive);
        Game.RaiseFrameRender();
    }

    private static Vector3 ReadVector(string[] words)
    {
        return new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
    }

    private static void RunCommand(string[] words)
    {
        Ped player = Game.LocalPlayer.Character;
        switch (words[0])
        {
            case "key":
                // A key counts as down for exactly one frame here, unlike the game, where it stays
                // down for as long as it is held.
                Game.keysDown.Add((Keys)Enum.Parse(typeof(Keys), words[1], true));
                RunFrame();
                Game.keysDown.Clear();
                break;
            case "wait":
                uint milliseconds = uint.Parse(words[1]);
                for (uint waited = 0; waited < milliseconds; waited += FrameMs)
                {
                    RunFrame();
                }
                break;
            case "goto":
                if (player.CurrentVehicle != null) player.CurrentVehicle.Position = ReadVector(words);
                else player.Position = ReadVector(words);
                break;
            case "clock":
                World.hour = int.Parse(words[1]);
                if (words.Length > 2) World.dayOfMonth = int.Parse(words[2]);
                break;
            case "vehicle":
                Vehicle vehicle = new Vehicle();
                vehicle.Position = player.Position;
                World.vehicles.Add(vehicle);
                player.CurrentVehicle = vehicle;
                break;
            case "leave":
                Vector3 position = player.Position;
                player.CurrentVehicle = null;
                player.Position = position;
                break;
            case "ped":
                Ped ped = new Ped();
                ped.Position = ReadVector(words);
                World.peds.Add(ped);
                break;
            case "status":
                PrintStatus();
                break;
            case "unload":
                Unload();
                break;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
    }

    private static void PrintStatus()
    {
        Ped player = Game.LocalPlayer.Character;
        Console.WriteLine("time " + Game.GameTime + " clock " + World.hour + ":00 day " + World.dayOfMonth);
        Console.WriteLine("player at " + player.Position + (player.CurrentVehicle != null ? " in a vehicle" : " on foot") + " animation " + (player.Tasks.animation ?? "none"));
        foreach (Rage.Object item in World.objects)
        {
            Console.WriteLine("object " + item.model.name + " at " + item.Position + " heading " + item.heading.ToString("F1") + (item.visible ? "" : " hidden"));
        }
        foreach (Ped ped in World.peds)
        {
            if (ped != player) Console.WriteLine("ped at " + ped.Position);
        }
        foreach (Vehicle vehicle in World.vehicles)
        {
            Console.WriteLine("vehicle at " + vehicle.Position);
        }
        foreach (string light in Game.lights)
        {
            Console.WriteLine(light);
        }
    }
}
