/*
 * Runs a plug-in that brings a spinning object down over the local player, hovers it with lights
 * and music, then lifts it away and deletes it. Main creates one instance, and Initialize hooks a
 * per-frame draw handler and starts two fibers that can each call StartUfoEvent: one on a right
 * Control press, one by chance at night near a fixed zone. StartUfoEvent loads the model, plays a
 * WAV file, creates the object and starts three fibers that share the instance fields: one spins
 * it, one steers it while Hovering, and one runs MovingToHover, Hovering, Ascending and then
 * Cleanup. OnFrameRender reads currentState, centralLightActive and the light positions each frame
 * to draw spot lights, while isActive gates every loop and is cleared by Cleanup.
 */
using Rage;
using Rage.Native;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using NAudio.Wave;

public class EntryPoint
{
    private uint lastTargetChangeTime;
    private uint targetChangeInterval = 2000;
    private Rage.Object ufo;
    private bool isActive;
    private GameFiber ufoFiber;
    private GameFiber rotationFiber;
    private GameFiber followFiber;
    /// <summary>
    /// Game time in ms of the last erratic waypoint change. It is set to 0 when the pattern starts,
    /// so the first 2500 ms check passes at once.
    /// </summary>
    private uint lastTargetUpdateTime;
    /// <summary>
    /// Set and cleared by the follow fiber, reset by StartUfoEvent, and read by OnFrameRender to
    /// hide the blinking lights while the erratic pattern runs.
    /// </summary>
    private bool erraticStarted;
    private Vector3 currentTargetPosition = Vector3.Zero;
    private Vector3 ufoTargetPosition = Vector3.Zero;
    private uint targetUpdateInterval = 1500;
    private System.Media.SoundPlayer ufoSoundPlayer;
    /// <summary>
    /// Game time at which hovering ends, set 10000 ms after the object arrives.
    /// </summary>
    private uint hoverEndTime;

    /// <summary>
    /// Cleanup does not set the state back to Inactive. StartUfoEvent sets MovingToHover at each
    /// start, and the other fibers and the draw handler act only on the Hovering state.
    /// </summary>
    private enum UfoState { MovingToHover, Hovering, Ascending, Inactive }
    private UfoState currentState = UfoState.Inactive;

    private IWavePlayer waveOut;
    private AudioFileReader audioFileReader;

    private System.Random rnd = new System.Random();

    /// <summary>
    /// Holds at most one NAudio output and reader. Play stops any earlier playback before opening
    /// the new file, so one instance never plays two files at once.
    /// </summary>
    public class AudioPlayer
    {
        private IWavePlayer waveOut;
        private AudioFileReader audioFile;

        public void Play(string filePath)
        {
            Stop();
            waveOut = new WaveOutEvent();
            audioFile = new AudioFileReader(filePath);
            waveOut.Init(audioFile);
            waveOut.Play();
        }

        /// <summary>
        /// Disposes the output and the reader and nulls both fields, so a second Stop, or a Stop
        /// before any Play, does nothing.
        /// </summary>
        public void Stop()
        {
            if (waveOut != null)
            {
                waveOut.Stop();
                waveOut.Dispose();
                waveOut = null;
            }
            if (audioFile != null)
            {
                audioFile.Dispose();
                audioFile = null;
            }
        }
    }

    /// <summary>
    /// Stops and disposes the SoundPlayer and clears the field, so repeated calls do nothing.
    /// </summary>
    private void StopUfoSound()
    {
        if (ufoSoundPlayer != null)
        {
            ufoSoundPlayer.Stop();
            ufoSoundPlayer.Dispose();
            ufoSoundPlayer = null;
        }
    }

    /// <summary>
    /// One shared player: StartUfoEvent starts it, the ascent stops it when the player is on foot,
    /// and Finally stops it.
    /// </summary>
    private AudioPlayer audioPlayer = new AudioPlayer();

    /// <summary>
    /// Each point is a random spot within 4 units on X and Y and 2 to 5 above the player or
    /// vehicle. They are refilled when hovering begins and then at most every 500 ms by the
    /// rotation fiber.
    /// </summary>
    Vector3[] randomBlinkingLightPositions = new Vector3[10]; // fill positions once ufo created

    /// <summary>
    /// Degrees, advanced 1.35 per frame and kept in [0, 360). It is not reset, so a new event
    /// starts from the last heading.
    /// </summary>
    private float heading = 0;

    /// <summary>
    /// Turned on one second after arrival. It gates both the central spotlight and the rotating
    /// lights.
    /// </summary>
    bool centralLightActive = false;

    /// <summary>
    /// Day of month last seen in daytime. The start value of -1 lets the first daytime check reset
    /// the night flag.
    /// </summary>
    private int lastEventDay = -1;

    /// <summary>
    /// Limits random starts to one per night. A key press does not set it.
    /// </summary>
    private bool eventTriggeredThisNight = false;


    public static void Main()
    {
        EntryPoint instance = new EntryPoint();
        // Initialize only subscribes and starts fibers and then returns, so the loop below is what
        // keeps Main running.
        instance.Initialize();

        // The host ends a plug-in by aborting its fibers: Finally then cleans up.
        try
        {
            while (true)
            {
                GameFiber.Yield();
            }
        }
        finally
        {
            instance.Finally();
        }
    }

    /// <summary>
    /// StartUfoEvent returns early while isActive is set, so the key fiber and the random fiber
    /// cannot start two events at once.
    /// </summary>
    public void Initialize()
    {
        Game.LogTrivial("UFO Event Plugin caricato.");
        Game.DisplayHelp("I WANT TO BELIEVE");
        Game.FrameRender += OnFrameRender;
        GameFiber.StartNew(MonitorKeyPress);
        GameFiber.StartNew(RandomEventChecker);
    }

    /// <summary>
    /// Unhooks the draw handler, stops the music, then runs Cleanup, which deletes the object and
    /// aborts the three event fibers.
    /// </summary>
    public void Finally()
    {
        Game.FrameRender -= OnFrameRender;
        audioPlayer.Stop();
        Cleanup();
    }

    /// <summary>
    /// Edge-triggered: after a press it waits for release, so holding the key starts at most one
    /// event. StartUfoEvent runs on this fiber and blocks it while the model loads.
    /// </summary>
    private void MonitorKeyPress()
    {
        while (true)
        {
            GameFiber.Yield();
            if (Game.IsKeyDownRightNow(Keys.RControlKey))
            {
                if (!isActive)
                {
                    StartUfoEvent();
                    Game.DisplayNotification("FIGHT THE FUTURE");
                }
                while (Game.IsKeyDownRightNow(Keys.RControlKey))
                {
                    GameFiber.Yield();
                }
            }
        }
    }

    private void RandomEventChecker()
    {
        while (true)
        {
            // Checks every five seconds. Each check that meets all conditions has a 10% chance to
            // start an event.
            GameFiber.Sleep(5000);
            int currentHour = NativeFunction.Natives.GET_CLOCK_HOURS<int>();
            int currentDay = NativeFunction.Natives.GET_CLOCK_DAY_OF_MONTH<int>();

            // Night runs from 22:00 through 02:59, so hour 2 counts and hour 3 does not.
            bool isNight = currentHour >= 22 || currentHour < 3;

            Vector3 playerPos = Game.LocalPlayer.Character.Position;
            Vector3 prohibitedZoneCenter = new Vector3(-2360, 3110, 32); // Fort Zancudo coordinate reali
            float prohibitedRadius = 200f;
            float distanceToProhibited = playerPos.DistanceTo(prohibitedZoneCenter);

            // Reset eventTriggeredThisNight di giorno, a notte finita
            if (!isNight && currentDay != lastEventDay)
            {
                // The reset waits for daytime on a new day. Example: lastEventDay is 5 from
                // daytime, and an event fires at 23:00. At 01:00 on day 6 it is still night, so
                // the flag stays set. At 03:00 on day 6 the day differs from 5, so the flag
                // clears.
                lastEventDay = currentDay;
                eventTriggeredThisNight = false;
            }

            if (isNight)
            {
                if (distanceToProhibited <= prohibitedRadius)
                {
                    if (!eventTriggeredThisNight)
                    {
                        if (!isActive)
                        {
                            double chance = rnd.NextDouble();
                            if (chance < 0.1)  // 10% chance
                            {
                                StartUfoEvent();
                                eventTriggeredThisNight = true;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs on the caller's fiber. It clears isActive and returns if the model does not load or the
    /// WAV file is missing. Otherwise it creates the object and starts the rotation, follow and
    /// sequence fibers.
    /// </summary>
    private void StartUfoEvent()
    {
        if (isActive) return;
        isActive = true;
        currentState = UfoState.MovingToHover;  // All'avvio inizi in MovingToHover
        centralLightActive = false; // Luce centrale ancora spenta

        Ped player = Game.LocalPlayer.Character;
        Vector3 ufoSpawnPos;
        Vector3 ufoTargetPos;

        Vector3 playerPos = player.Position;

        string modelName = "p_spinning_anus_s";
        Model ufoModel = new Model(modelName);
        NativeFunction.Natives.REQUEST_MODEL(ufoModel.Hash);
        int timeout = 0;
        // Up to 500 polls with a 10 ms sleep each, so at least about five seconds before giving
        // up.
        while (!NativeFunction.Natives.HAS_MODEL_LOADED<bool>(ufoModel.Hash) && timeout < 500)
        {
            GameFiber.Sleep(10);
            timeout++;
        }
        if (!NativeFunction.Natives.HAS_MODEL_LOADED<bool>(ufoModel.Hash))
        {
            Game.LogTrivial("Modello UFO non caricato!");
            Game.DisplayNotification("Modello UFO non caricato!");
            isActive = false;
            return;
        }

        // In a vehicle the spawn point is within 50 units on X and Y and 50 above, and the target
        // equals the spawn point. The fly-in then has zero distance and ends at once.
        if (player.IsInAnyVehicle(false))
        {
            Vehicle veh = player.CurrentVehicle;

            // The path is resolved from the folder of the running game executable, under
            // plugins/ufomusico.
            string vehicleAudioPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "plugins", "ufomusico", "ufomusic1.wav");

            if (!File.Exists(vehicleAudioPath))
            {
                Game.DisplayNotification("File audio non trovato: " + vehicleAudioPath);
                isActive = false;
                return;
            }
            audioPlayer.Play(vehicleAudioPath);

            ufoSpawnPos = veh.Position + new Vector3(RandomFloat(-50, 50), RandomFloat(-50, 50), 50);
            ufoTargetPos = ufoSpawnPos;
        }
        else
        {
            string audioPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "plugins", "ufomusico", "ufomusic.wav");

            if (!File.Exists(audioPath))
            {
                Game.DisplayNotification("File audio non trovato: " + audioPath);
                isActive = false;
                return;
            }
            audioPlayer.Play(audioPath);


            // Next(300, 500) gives 300 to 499 on each of X and Y with a random sign, 250 above.
            // Example: offsets of 400, 400 and a height gap of 235 to the target give about 613
            // units, about 4.1 s at 150 units per second.
            ufoSpawnPos = playerPos + new Vector3(rnd.Next(300, 500) * (rnd.Next(0, 2) == 0 ? 1 : -1), rnd.Next(300, 500) * (rnd.Next(0, 2) == 0 ? 1 : -1), 250);
            ufoTargetPos = playerPos + new Vector3(0, 0, 15);
        }

        // Made persistent, and collision is turned off so the object can pass through the world
        // while it moves.
        ufo = new Rage.Object(ufoModel, ufoSpawnPos);
        ufo.IsPersistent = true;
        NativeFunction.Natives.SET_ENTITY_VISIBLE(ufo, true);
        NativeFunction.Natives.SET_ENTITY_COLLISION(ufo, false, false);
        NativeFunction.Natives.SET_ENTITY_HEADING(ufo, 0f);

        Game.DisplayNotification("FIGHT THE FUTURE");

        // Spins the object by a fixed step per frame, so the spin rate follows the frame rate. It
        // stops once isActive is cleared or the object is gone.
        rotationFiber = GameFiber.StartNew(() =>
        {
            try
            {
                uint lastLightUpdate = 0;
                while (isActive && ufo != null && ufo.Exists())
                {
                    heading += 1.35f;
                    if (heading >= 360f) heading -= 360f;
                    NativeFunction.Natives.SET_ENTITY_HEADING(ufo, heading);

                    // lastLightUpdate starts at 0, so the first Hovering frame refreshes the
                    // positions at once and later refreshes come at least 500 ms apart.
                    if (currentState == UfoState.Hovering && Game.GameTime - lastLightUpdate > 500)
                    {
                        lastLightUpdate = Game.GameTime;
                        Vector3 center = player.IsInAnyVehicle(false) ? player.CurrentVehicle.Position : Game.LocalPlayer.Character.Position;
                        for (int i = 0; i < randomBlinkingLightPositions.Length; i++)
                        {
                            randomBlinkingLightPositions[i] = center + new Vector3(RandomFloat(-4f, 4f), RandomFloat(-4f, 4f), RandomFloat(2f, 5f));
                        }
                    }

                    GameFiber.Yield();
                }
            }
            catch { }
        });

        erraticStarted = false;

        // Acts only while Hovering: it pushes nearby entities and flies the erratic waypoints, or
        // pins the object above a player on foot.
        followFiber = GameFiber.StartNew(() =>
        {
            try
            {
                Ped p = Game.LocalPlayer.Character;

                // Eight points 45 degrees apart on a ring of about 100 units (70, 70 is about 99
                // away), 15 or 20 units up.
                List<Vector3> erraticTargetOffsets = new List<Vector3>
        {
            new Vector3(100f, 0f, 15f),
            new Vector3(70f, 70f, 20f),
            new Vector3(0f, 100f, 15f),
            new Vector3(-70f, 70f, 20f),
            new Vector3(-100f, 0f, 15f),
            new Vector3(-70f, -70f, 20f),
            new Vector3(0f, -100f, 15f),
            new Vector3(70f, -70f, 20f)
        };

                int erraticOffsetIndex = 0;
                Vector3 erraticTargetPos = Vector3.Zero;

                int currentOffsetCycleCount = 0;
                // Two cycles of eight waypoints at 2.5 s each take 40 s, longer than the 10 s
                // hover window.
                int offsetCyclesToRepeat = 2;

                while (isActive && ufo != null && ufo.Exists())
                {
                    if (currentState == UfoState.Hovering)
                    {
                        if (erraticStarted)
                        {
                            // Every ped and vehicle within 50 units is pushed away from the
                            // object. The force falls linearly from 10 at the centre to 0 at the
                            // edge, plus 0.1 upward. Example: at 25 units the force is 10 × (1 −
                            // 0.5) = 5.
                            Vector3 ufoPos = ufo.Position;

                            // Pedestrians & Vehicles Repulsion
                            Ped[] peds = World.GetAllPeds();
                            Vehicle[] vehicles = World.GetAllVehicles();

                            Action<Entity> applyRepulsion = (Entity entity) =>
                            {
                                if (entity != null && entity.Exists())
                                {
                                    Vector3 entityPos = entity.Position;
                                    Vector3 directionFromUfo = entityPos - ufoPos;
                                    float distance = directionFromUfo.Length();
                                    // The 0.1 floor keeps the direction from being zero-length
                                    // before it is normalized.
                                    if (distance < 0.1f) distance = 0.1f;

                                    float repulsionRadius = 50f;
                                    if (distance <= repulsionRadius)
                                    {
                                        directionFromUfo.Normalize();
                                        float forceMagnitude = 10f * (1 - (distance / repulsionRadius));

                                        NativeFunction.Natives.APPLY_FORCE_TO_ENTITY(entity, 1,
                                            directionFromUfo.X * forceMagnitude,
                                            directionFromUfo.Y * forceMagnitude,
                                            directionFromUfo.Z * forceMagnitude + 0.1f,
                                            0f, 0f, 0f,
                                            true, true, true, true, false, true);
                                    }
                                }
                            };

                            foreach (Ped ped in peds)
                            {
                                applyRepulsion(ped);
                            }

                            foreach (Vehicle veh in vehicles)
                            {
                                applyRepulsion(veh);
                            }
                        }

                        // The erratic pattern starts only when the player is in a vehicle at a
                        // Hovering frame. Once erraticStarted is set, the branch keeps running
                        // even after the player leaves the vehicle, and then circles the player.
                        if (p.IsInAnyVehicle(false) || erraticStarted)
                        {
                            // On the first erratic frame the index is reset and the update time is
                            // zeroed, so a waypoint is chosen on this same frame.
                            if (!erraticStarted)
                            {
                                erraticStarted = true;
                                erraticOffsetIndex = 0;
                                lastTargetUpdateTime = 0;
                            }

                            Vector3 playerVehiclePos = p.IsInAnyVehicle(false) ? p.CurrentVehicle.Position : p.Position;

                            // The waypoint is fixed relative to where the player is at this
                            // moment, and it stays put for 2.5 s even if the player moves.
                            if (Game.GameTime - lastTargetUpdateTime > 2500)
                            {
                                lastTargetUpdateTime = Game.GameTime;
                                erraticTargetPos = playerVehiclePos + erraticTargetOffsets[erraticOffsetIndex];
                                erraticOffsetIndex = (erraticOffsetIndex + 1) % erraticTargetOffsets.Count;

                                // The index returns to 0 after the eighth waypoint, which ends one
                                // cycle. After two cycles the pattern stops. If the player is
                                // still in a vehicle, the next Hovering frame starts it again from
                                // index 0.
                                if (erraticOffsetIndex == 0)
                                {
                                    currentOffsetCycleCount++;
                                    if (currentOffsetCycleCount >= offsetCyclesToRepeat)
                                    {
                                        erraticStarted = false; // stop erraticature
                                        currentOffsetCycleCount = 0;
                                    }
                                }
                            }

                            // --- AGGIORNAMENTO MOVIMENTO UFO ---

                            Vector3 currentUfoPos = ufo.Position;
                            // Moves 2% of the remaining gap each frame. Example: 100 units away
                            // gives a 2-unit step, then 1.96, so the approach slows near the
                            // waypoint and depends on frame rate.
                            float gentleLerp = 0.02f;
                            Vector3 newPos = Vector3.Lerp(currentUfoPos, erraticTargetPos, gentleLerp);

                            // Oscillazione fissa
                            float time = Game.GameTime / 1000f;
                            float oscX = (float)Math.Sin(time * 0.6) * 0.3f;
                            float oscY = (float)Math.Cos(time * 0.4) * 0.3f;
                            float oscZ = (float)Math.Sin(time * 0.8) * 0.05f;

                            // Micro-tremore casuale percettibile
                            float trembleX = RandomFloat(-0.01f, 0.01f);
                            float trembleY = RandomFloat(-0.01f, 0.01f);
                            float trembleZ = RandomFloat(-0.005f, 0.005f);

                            // The offsets are written into the position, so the next frame's lerp
                            // starts from the shifted point.
                            ufo.Position = newPos + new Vector3(oscX + trembleX, oscY + trembleY, oscZ + trembleZ);

                        }
                        else
                        {
                            // Volo fermo quando il giocatore è a piedi
                            Vector3 fixedHoverPos = p.Position + new Vector3(0, 0, 15);
                            // Snaps to 15 units above the player every frame, which is the same
                            // spot the on-foot fly-in targets.
                            ufo.Position = fixedHoverPos;
                        }
                    }

                    GameFiber.Yield();
                }
            }
            catch { }
        });

        ufoFiber = GameFiber.StartNew(() =>
        {
            try
            {
                // Blocks this fiber until the fly-in ends. The state change below then enables the
                // follow fiber's hover logic, the light refresh and the blinking lights.
                MoveEntitySmooth(ufo, ufoTargetPos, 150f);
                currentState = UfoState.Hovering;  // <-- Passaggio chiave

                // A separate fiber waits out the one-second delay, so the 10 s hover timer starts
                // at arrival and is not pushed back.
                GameFiber.StartNew(() =>
                {
                    GameFiber.Sleep(1000); // Ritardo di 1 secondo per simulare apertura luce
                    centralLightActive = true;
                });

                hoverEndTime = Game.GameTime + 10000;

                // Starts the looping cover-eyes animation only for a player on foot who is not
                // already playing it.
                if (!NativeFunction.Natives.IS_ENTITY_PLAYING_ANIM<bool>(player,
                        "anim@heists@ornate_bank@thermal_charge", "cover_eyes_loop", 3) && !player.IsInAnyVehicle(false))
                {
                    player.Tasks.PlayAnimation("anim@heists@ornate_bank@thermal_charge", "cover_eyes_loop", 1.0f, AnimationFlags.Loop);
                }

                // Gives the draw handler light positions right at arrival. The rotation fiber then
                // refreshes them.
                Vector3 center = player.IsInAnyVehicle(false) ? player.CurrentVehicle.Position : player.Position;
                for (int i = 0; i < randomBlinkingLightPositions.Length; i++)
                {
                    randomBlinkingLightPositions[i] = center + new Vector3(RandomFloat(-4f, 4f), RandomFloat(-4f, 4f), RandomFloat(2f, 5f));
                }

                // Aspetta la fine del volo fermo
                while (Game.GameTime < hoverEndTime)
                {
                    // Polls every 100 ms until the hover time is reached.
                    GameFiber.Sleep(100);
                }

                // Ascending stops the follow fiber's steering and the blinking lights. The spin
                // and the central and rotating lights go on.
                currentState = UfoState.Ascending;  // UFO in salita

                // On foot, clearing tasks ends the animation and the music stops. In a vehicle
                // neither happens, and Cleanup does not stop the music.
                if (!player.IsInAnyVehicle(false))
                {
                    player.Tasks.Clear();
                    audioPlayer.Stop();
                }

                // The object rises 1000 units from where it is, which takes about 8.3 s at 120
                // units per second.
                Vector3 ufoExitPos = ufo.Position + new Vector3(0, 0, 1000);
                MoveEntitySmooth(ufo, ufoExitPos, 120f);

                Cleanup();
            }
            catch
            {
                // Any exception, an abort included, still runs Cleanup. A second call finds the
                // object null and only clears the flags again.
                Cleanup();
            }
        });
    }
    /// <summary>
    /// Deletes the object, clears isActive and the light flag, then aborts the three event fibers.
    /// Their loops also test isActive and the object, so they would end on their own. Any failure
    /// inside is swallowed.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            if (ufo != null && ufo.Exists())
            {
                ufo.Delete();
                ufo = null;
            }
            isActive = false;
            centralLightActive = false;
            if (ufoFiber != null && ufoFiber.IsAlive) ufoFiber.Abort();
            if (rotationFiber != null && rotationFiber.IsAlive) rotationFiber.Abort();
            if (followFiber != null && followFiber.IsAlive) followFiber.Abort();
        }
        catch { }
    }

    /// <summary>
    /// Blocks the calling fiber and moves the entity in a straight line, timed by game time.
    /// Duration is distance / speed × 1000 ms. Example: 300 units at 150 takes 2000 ms, and 500 ms
    /// in the progress is 0.25. A zero distance skips the loop. The final assignment lands exactly
    /// on the target unless the entity was deleted.
    /// </summary>
    private void MoveEntitySmooth(Entity entity, Vector3 targetPos, float speed)
    {
        Vector3 startPos = entity.Position;
        float distance = startPos.DistanceTo(targetPos);
        float duration = (distance / speed) * 1000;
        uint startTime = Game.GameTime;

        while (Game.GameTime - startTime < duration && entity.Exists())
        {
            float progress = (Game.GameTime - startTime) / duration;
            Vector3 newPos = Vector3.Lerp(startPos, targetPos, progress);
            entity.Position = newPos;
            GameFiber.Yield();
        }

        if (entity.Exists())
            entity.Position = targetPos;
    }

    /// <summary>
    /// Uniform value in [min, max) from the shared Random.
    /// </summary>
    private float RandomFloat(float min, float max)
    {
        return (float)(rnd.NextDouble() * (max - min) + min);
    }

    /// <summary>
    /// Runs each rendered frame. The spotlight and the rotating lights wait for centralLightActive,
    /// and the blinking lights show only while Hovering, on foot and outside the erratic pattern.
    /// </summary>
    private void OnFrameRender(object sender, GraphicsEventArgs e)
    {
        if (!isActive || ufo == null || !ufo.Exists()) return;
        Vector3 ufoPos = ufo.Position;
        if (centralLightActive)
        {
            DrawCentralSpotlight(ufoPos);
            DrawRotatingLights(ufoPos); // Le luci ruotanti vanno disegnate qui
        }

        // Randomized blinking lights
        if (currentState == UfoState.Hovering && !Game.LocalPlayer.Character.IsInAnyVehicle(false) && !erraticStarted)
        {
            for (int i = 0; i < randomBlinkingLightPositions.Length; i++)
            {
                // Gives 0 to 1, and adding i shifts the phase so neighbouring lights pulse out of
                // step.
                float flicker = (float)(0.5 + 0.5 * Math.Sin(Game.GameTime * 0.02 + i));
                DrawBlinkingLight(randomBlinkingLightPositions[i], flicker);
            }
        }
    }


    /// <summary>
    /// Draws one white spot light pointing straight down from the object's centre.
    /// </summary>
    private void DrawCentralSpotlight(Vector3 ufoPos)
    {
        Vector3 direction = new Vector3(0, 0, -1);

        NativeFunction.Natives.DRAW_SPOT_LIGHT(
            ufoPos.X, ufoPos.Y, ufoPos.Z,
            direction.X, direction.Y, direction.Z,
            255, 255, 255, // Colore bianco puro
            160f,          // Intensità
            2.5f,         // Cono stretto e focalizzato
            15f,          // Raggio ridotto per luce centrale
            10f,          // Falloff leggero
            1f            // Correzione colore
        );
    }

    /// <summary>
    /// Three lights 120 degrees apart. The angles advance as they are drawn and are never reset, so
    /// they carry over between events.
    /// </summary>
    private float[] rotatingLightAngles = { 0f, 120f, 240f };
    private float rotatingLightRadius = 4f; // Distanza delle luci dal centro UFO
    private float rotatingLightHeightOffset = 1.5f; // Altezza sopra il centro UFO

    /// <summary>
    /// Each frame places every light on a circle of radius 4, 1.5 above the centre, then turns it
    /// 2.5 degrees. Example: at 120 degrees the offset is (−2, 3.46, 1.5).
    /// </summary>
    private void DrawRotatingLights(Vector3 ufoPos)
    {
        Vector3 direction = new Vector3(0, 0, -1); // Tutte le luci guardano verso il basso
        float intensity = 240f;
        float spotAngle = 4f;
        float falloff = 55f;

        for (int i = 0; i < rotatingLightAngles.Length; i++)
        {
            float angleRad = rotatingLightAngles[i] * (float)Math.PI / 180f;
            Vector3 lightPos = new Vector3(
                ufoPos.X + rotatingLightRadius * (float)Math.Cos(angleRad),
                ufoPos.Y + rotatingLightRadius * (float)Math.Sin(angleRad),
                ufoPos.Z + rotatingLightHeightOffset
            );

            NativeFunction.Natives.DRAW_SPOT_LIGHT(
                lightPos.X, lightPos.Y, lightPos.Z,
                direction.X, direction.Y, direction.Z,
                255, 255, 255,
                intensity,
                2.2f, // cono
                falloff,
                spotAngle,
                1f
            );

            // Ruota le luci nel tempo
            rotatingLightAngles[i] += 2.5f; // Velocità rotazione
            if (rotatingLightAngles[i] >= 360f) rotatingLightAngles[i] -= 360f;
        }
    }


    private void DrawBlinkingLight(Vector3 pos, float flicker)
    {
        int r = 100, g = 255, b = 100; // Colore verde simile al video
        // Ranges from 0.3 to 1.0, with a phase taken from the light's own X and Y so each light
        // flickers differently.
        float smoothFlicker = (float)(0.3 + 0.7 * Math.Abs(Math.Sin(Game.GameTime * 0.08 + pos.X + pos.Y)));
        // Intensity is 7 × smoothFlicker × flicker. Example: both at 1 gives 7, and 0.3 with 0.5
        // gives 1.05.
        NativeFunction.Natives.DRAW_LIGHT_WITH_RANGE(
            pos.X, pos.Y, pos.Z,
            r, g, b,
            7f * smoothFlicker * flicker, // Ridotta intensità per look più naturale
            1.5f // Range più stretto
        );
    }
}
