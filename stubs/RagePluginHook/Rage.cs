// Stand-in for the Rage API of RAGE Plugin Hook and for the GTA V world under it, which cannot
// run here: only the members EntryPoint.cs calls, doing plain work on a small world in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    /// <summary>
    /// Keeps a small world of peds, vehicles and objects in memory that the host's commands and the
    /// plug-in's calls change, and runs fibers one at a time from the host's frame loop, each
    /// resumed only once game time reaches its wake time. Sleep and Yield therefore count game
    /// time, which moves only while the host steps frames.
    /// </summary>
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Vector3 Zero = new Vector3(0, 0, 0);

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public float Length()
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public float DistanceTo(Vector3 other)
        {
            return (this - other).Length();
        }

        public void Normalize()
        {
            float length = Length();
            if (length > 0)
            {
                X /= length;
                Y /= length;
                Z /= length;
            }
        }

        public static Vector3 Lerp(Vector3 from, Vector3 to, float amount)
        {
            return new Vector3(from.X + (to.X - from.X) * amount, from.Y + (to.Y - from.Y) * amount, from.Z + (to.Z - from.Z) * amount);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F2} {1:F2} {2:F2}", X, Y, Z);
        }
    }

    public class Entity
    {
        internal bool exists = true;
        internal bool visible = true;
        internal float heading;

        public virtual Vector3 Position { get; set; }

        public bool Exists()
        {
            return exists;
        }
    }

    public class Vehicle : Entity
    {
    }

    public enum AnimationFlags
    {
        Loop = 1
    }

    public class PedTasks
    {
        // "dict/name" of the animation playing, or null.
        internal string animation;

        /// <summary>
        /// blendInSpeed and flags are ignored in this stub, so an animation stays set until Clear,
        /// whereas in the game one played without Loop ends by itself.
        /// </summary>
        public void PlayAnimation(string dictionary, string name, float blendInSpeed, AnimationFlags flags)
        {
            animation = dictionary + "/" + name;
        }

        public void Clear()
        {
            animation = null;
        }
    }

    public class Ped : Entity
    {
        private Vector3 position;

        public Vehicle CurrentVehicle { get; internal set; }
        public PedTasks Tasks { get; } = new PedTasks();

        // A ped in a vehicle is where the vehicle is.
        public override Vector3 Position
        {
            get { return CurrentVehicle != null ? CurrentVehicle.Position : position; }
            set { position = value; }
        }

        /// <summary>
        /// atGetIn is ignored in this stub, unlike RAGE Plugin Hook, where true also counts a ped
        /// that is still getting in.
        /// </summary>
        public bool IsInAnyVehicle(bool atGetIn)
        {
            return CurrentVehicle != null;
        }
    }

    public struct Model
    {
        internal string name;

        public uint Hash { get; }

        public Model(string name)
        {
            // Jenkins' one-at-a-time hash of the lower-case name.
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            this.name = name;
            Hash = hash;
        }
    }

    public class Object : Entity
    {
        internal Model model;

        public bool IsPersistent { get; set; }

        public Object(Model model, Vector3 position)
        {
            this.model = model;
            Position = position;
            World.objects.Add(this);
        }

        public void Delete()
        {
            exists = false;
            World.objects.Remove(this);
        }
    }

    public static class World
    {
        internal static readonly List<Ped> peds = new List<Ped>();
        internal static readonly List<Vehicle> vehicles = new List<Vehicle>();
        internal static readonly List<Object> objects = new List<Object>();
        internal static readonly HashSet<uint> loadedModels = new HashSet<uint>();
        internal static int hour = 12;
        internal static int dayOfMonth = 1;

        public static Ped[] GetAllPeds()
        {
            return peds.ToArray();
        }

        public static Vehicle[] GetAllVehicles()
        {
            return vehicles.ToArray();
        }
    }

    public class Player
    {
        public Ped Character { get; internal set; }
    }

    /// <summary>
    /// Empty in this stub, unlike RAGE Plugin Hook, whose GraphicsEventArgs carries the Graphics to
    /// draw with.
    /// </summary>
    public class GraphicsEventArgs : EventArgs
    {
    }

    public static class Game
    {
        internal static readonly HashSet<Keys> keysDown = new HashSet<Keys>();
        // What the natives drew in the last frame, one line a light.
        internal static readonly List<string> lights = new List<string>();

        public static uint GameTime { get; internal set; }
        public static Player LocalPlayer { get; } = new Player();

        public static event EventHandler<GraphicsEventArgs> FrameRender;

        internal static void RaiseFrameRender()
        {
            lights.Clear();
            if (FrameRender != null) FrameRender(null, new GraphicsEventArgs());
        }

        public static bool IsKeyDownRightNow(Keys key)
        {
            return keysDown.Contains(key);
        }

        public static void LogTrivial(string text)
        {
            Console.WriteLine("[log] " + text);
        }

        /// <summary>
        /// Help and notifications go to standard output as tagged lines rather than onto the game
        /// screen.
        /// </summary>
        public static void DisplayHelp(string text)
        {
            Console.WriteLine("[help] " + text);
        }

        public static void DisplayNotification(string text)
        {
            Console.WriteLine("[notification] " + text);
        }
    }

    /// <summary>
    /// A cooperative fiber: one thread each, only one of them or the game loop running at a time.
    /// Whoever resumes a fiber waits until it yields, sleeps or ends.
    /// </summary>
    public class GameFiber
    {
        internal static readonly List<GameFiber> all = new List<GameFiber>();
        private static GameFiber current;

        private readonly Thread thread;
        private readonly SemaphoreSlim resume = new SemaphoreSlim(0);
        private readonly SemaphoreSlim paused = new SemaphoreSlim(0);
        internal uint wakeTime;
        private bool abortRequested;
        private bool ended;

        private GameFiber(ThreadStart start)
        {
            wakeTime = Game.GameTime;
            thread = new Thread(() => Run(start));
            thread.IsBackground = true;
            thread.Start();
        }

        public static GameFiber StartNew(ThreadStart start)
        {
            GameFiber fiber = new GameFiber(start);
            all.Add(fiber);
            return fiber;
        }

        public bool IsAlive
        {
            get { return !ended; }
        }

        private void Run(ThreadStart start)
        {
            try
            {
                WaitForTurn();
                start();
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
            catch (Exception e)
            {
                Game.LogTrivial("Fiber ended by an uncaught exception: " + e);
            }
            finally
            {
                ended = true;
                paused.Release();
            }
        }

        internal void Resume()
        {
            GameFiber caller = current;
            current = this;
            resume.Release();
            paused.Wait();
            current = caller;
        }

        private static void Pause(uint until)
        {
            GameFiber fiber = current;
            fiber.wakeTime = until;
            fiber.paused.Release();
            fiber.WaitForTurn();
        }

        // Waits for the baton; a fiber aborted meanwhile ends here.
        private void WaitForTurn()
        {
            resume.Wait();
            if (abortRequested) Thread.CurrentThread.Abort();
        }

        public static void Yield()
        {
            Pause(Game.GameTime + 1);
        }

        public static void Sleep(int milliseconds)
        {
            Pause(Game.GameTime + (uint)milliseconds);
        }

        // A fiber aborting itself ends at once; another fiber is resumed to end at its pause.
        public void Abort()
        {
            if (ended) return;
            if (this == current)
            {
                Thread.CurrentThread.Abort();
            }
            else
            {
                abortRequested = true;
                Resume();
            }
        }
    }
}
