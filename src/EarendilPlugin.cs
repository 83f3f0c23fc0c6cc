/*
 * Makes a ship fly while a per-ship ZDO flag is set, and dresses it with glow, a point light,
 * music, an optional shield dome and mist clearing. Keys pressed at the helm claim ownership of
 * the ship's net view and flip ZDO flags. A postfix on Ship.CustomFixedUpdate then runs on every
 * client each tick: it builds or tears down the local effects from those flags, and only the owner
 * drives the rigidbody. Further Harmony hooks hold the sail full and straight, withhold jump and
 * crouch at the helm, carry the local player while airborne above a flying deck, and mark the
 * mod's shield domes. Fades and the music position are timed from a start time stored in the ZDO,
 * so clients agree on them, and static collections hold each ship's effects on this client until
 * Update prunes unloaded ships.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Profiling;

namespace EarendilShip
{
    // Wakes a ship with sea legs. A ZDO flag holds the flight: every peer runs the same
    // method every fixed tick, and the one that currently owns the ship does the moving.
    // Ownership follows the helm, so pressing the key in front of the wheel hands the
    // physics to you while everyone else just renders what you saw.
    [BepInPlugin(GUID, NAME, VERSION)]
    public class EarendilPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id under which every patch in Awake is made.
        /// </summary>
        public const string GUID = "fenlevia.earendilship";
        public const string NAME = "Earendil Ship";
        public const string VERSION = "2.4.0";

        /// <summary>
        /// ZDO keys shared through the ship's network object. Active and start time drive flight
        /// and the fades; muted, shield and mist are the helm toggles.
        /// </summary>
        const string KeyActive = "earendil_active";
        const string KeyStartMs = "earendil_start_ms";
        const string KeyMuted = "earendil_muted";
        const string KeyShield = "earendil_shield";
        /// <summary>
        /// What a flag reads as when it was never set: the shield starts down and mist clearing
        /// starts on. UpdateSubsystems and ToggleFlag use the same fallbacks, so the first press
        /// flips what is actually shown.
        /// </summary>
        const bool ShieldDefault = false;
        const bool MistDefault = true;
        const string KeyMist = "earendil_mist";
        const string SpecProp = "_SpecColor";

        /// <summary>
        /// Ship speed above which one step of carry counts as a jump of the transform and is
        /// ignored. For example, 50 m moved in a 0.02 s step reads as 2500 m/s and is dropped.
        /// </summary>
        const float CarrySaneSpeed = 200f; // m/s

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<KeyboardShortcut> MuteKey;
        internal static ConfigEntry<KeyboardShortcut> ShieldKey;
        internal static ConfigEntry<KeyboardShortcut> MistKey;
        internal static ConfigEntry<KeyCode> AscendKey;
        internal static ConfigEntry<KeyCode> DescendKey;

        /// <summary>
        /// Flight values are read each tick by FlyTick, so edits take effect mid-flight.
        /// </summary>
        internal static ConfigEntry<float> FlySpeed;
        internal static ConfigEntry<float> ClimbSpeed;
        internal static ConfigEntry<float> TurnSpeed;
        internal static ConfigEntry<float> Acceleration;

        /// <summary>
        /// Glow, Shine and light range are read when effects are applied, so a change shows from
        /// the next flight; light intensity is read on every fade step.
        /// </summary>
        internal static ConfigEntry<float> GlowIntensity;
        internal static ConfigEntry<float> LightIntensity;
        internal static ConfigEntry<float> LightRange;
        internal static ConfigEntry<float> Shine;
        internal static ConfigEntry<float> FadeSeconds;

        internal static ConfigEntry<bool> PlayAudio;
        internal static ConfigEntry<string> AudioFile;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> MusicFadeSeconds;
        internal static ConfigEntry<bool> LoopAudio;
        internal static ConfigEntry<bool> AudioFromShip;

        internal static ConfigEntry<bool> AllowPassengerJump;
        internal static ConfigEntry<bool> EnableShield;
        internal static ConfigEntry<float> ShieldRadius;
        internal static ConfigEntry<float> ShieldMargin;
        internal static ConfigEntry<string> ShieldPrefab;
        internal static ConfigEntry<float> ShieldHeight;
        internal static ConfigEntry<bool> EnableMist;
        internal static ConfigEntry<float> MistRadius;
        internal static ConfigEntry<bool> LogPerformance;
        internal static ConfigEntry<float> PerformanceInterval;

        // Set in Awake; runs the audio coroutine.
        static EarendilPlugin instance;
        /// <summary>
        /// Open-instance delegate over Ship.UpdateSailSize, bound once in Awake, whose first
        /// argument is the ship. Null when binding failed, and then the sail prefix is never
        /// patched.
        /// </summary>
        static Action<Ship, float> updateSailSize;
        // One clip shared by every ship, even when two are flying at once.
        static AudioClip clip;
        /// <summary>
        /// True while LoadClip waits on its request, so further StartAudio calls do not begin a
        /// second load.
        /// </summary>
        static bool clipLoading;

        /// <summary>
        /// Effects built on this client for each flying ship, added and removed by SyncEffects.
        /// Entries whose ships have unloaded are pruned in Update.
        /// </summary>
        static Dictionary<Ship, ShipEffects> effects = new Dictionary<Ship, ShipEffects>();
        /// <summary>
        /// Ships whose gravity this client switched off as owner, so it can switch it back on when
        /// the flag clears. The performance log reports their count as owned-flying.
        /// </summary>
        static HashSet<Ship> gravityOff = new HashSet<Ship>();

        // Who we are carrying, and their offset from the place we picked them up.
        // Local to this client, which is the only place this path runs.
        static Ship carryShip;
        /// <summary>
        /// A point in the ship's local frame where the player stood, and its world position as of
        /// the last step. The change of that world position over dt is the ship's velocity at that
        /// point, yaw included.
        /// </summary>
        static Vector3 carryAnchorLocal;
        static Vector3 carryAnchorWorld;
        /// <summary>
        /// Ship velocity already given to the player, so each airborne step adds only the change.
        /// </summary>
        static Vector3 carryLastVel;

        // One dome per ship, cloned from a shield generator prefab the scene knows.
        static GameObject shieldPrefab;
        /// <summary>
        /// Set once the lookup has given up, so FindShieldPrefab does not scan the scene again
        /// every tick.
        /// </summary>
        static bool shieldPrefabMissing;
        // RPCs a dome may have registered on the ship's view, dropped again with the dome.
        static readonly string[] ShieldRpcs = new string[]
            { "RPC_AddFuel", "RPC_SetFuel", "RPC_Attack", "RPC_HitNow" };

        // Shields this mod put on flying ships, identified by reference.
        static readonly HashSet<ShieldGenerator> ourShields = new HashSet<ShieldGenerator>();

        // A shortcut that fires only with exactly the modifiers it names held; any other
        // modifier held blocks it.
        class Chord
        {
            public ConfigEntry<KeyboardShortcut> entry;
            public KeyCode main;
            /// <summary>
            /// Runs parallel to ModifierKeys: wanted[i] says whether ModifierKeys[i] must be held.
            /// </summary>
            public bool[] wanted;

            public Chord(ConfigEntry<KeyboardShortcut> e)
            {
                entry = e;
                wanted = new bool[ModifierKeys.Length];
                Refresh();
            }

            /// <summary>
            /// Re-reads the shortcut. With the default Mute of J plus LeftShift, only the LeftShift
            /// slot ends up true, so RightShift with J does not mute.
            /// </summary>
            public void Refresh()
            {
                KeyboardShortcut sc = entry.Value;
                main = sc.MainKey;
                for (int i = 0; i < wanted.Length; i++) wanted[i] = false;
                foreach (KeyCode m in sc.Modifiers)
                {
                    for (int i = 0; i < ModifierKeys.Length; i++)
                    {
                        if (ModifierKeys[i] == m) wanted[i] = true;
                    }
                }
            }
        }

        static Chord toggleChord;
        static Chord muteChord;
        static Chord shieldChord;
        static Chord mistChord;
        /// <summary>
        /// Every modifier the chords test. One held that a chord does not name stops that chord
        /// firing, and since all four default shortcuts share J, this exact match lets at most one
        /// of them fire per press.
        /// </summary>
        static readonly KeyCode[] ModifierKeys = new KeyCode[]
        {
            KeyCode.LeftShift,   KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt,     KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand
        };

        // Present in any material whichever emission convention its shader uses.
        static readonly string[] TintProps = new string[] { "_Color", "_TintColor" };
        static readonly string[] EmissionProps = new string[] { "_EmissionColor", "_EmissiveColor" };
        /// <summary>
        /// Smoothness properties, touched only when Shine is above 0.
        /// </summary>
        static readonly string[] GlossProps = new string[] { "_Glossiness", "_GlossMapScale" };

        // Per-call cost of the Harmony hooks and the frame update. Counters are fed
        // with Stopwatch ticks only while LogPerformance is on; the report a second
        // later converts to milliseconds.
        class PerfCounter
        {
            public string name;
            /// <summary>
            /// Stopwatch ticks summed, calls counted and the longest single call seen in the
            /// current window; ResetPerfWindow clears all three.
            /// </summary>
            public long ticks;
            public long calls;
            public long worst;
            public PerfCounter(string n) { name = n; }
        }
        static readonly PerfCounter perfShipTick = new PerfCounter("Ship tick postfix");
        static readonly PerfCounter perfSail = new PerfCounter("Sail prefix");
        static readonly PerfCounter perfControls = new PerfCounter("Controls prefix");
        static readonly PerfCounter perfCarry = new PerfCounter("Character tick postfix");
        static readonly PerfCounter perfUpdate = new PerfCounter("Plugin Update");
        static bool perfEnabled;
        /// <summary>
        /// Start of the current window in real seconds, with the managed heap size and gen0
        /// collection count at that moment, so the report can give deltas.
        /// </summary>
        static float perfWindowStart;
        static long perfHeapStart;
        static int perfGen0Start;

        // One material we actually changed, keyed by the properties present in it.
        class SavedMaterial
        {
            public Material mat;
            /// <summary>
            /// Original values keyed by property name, each paired with the value it fades to.
            /// UpdateFade lerps between the pair and RemoveEffects writes back the originals.
            /// </summary>
            public Dictionary<string, Color> colors = new Dictionary<string, Color>();
            public Dictionary<string, Color> colorTargets = new Dictionary<string, Color>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, float> floatTargets = new Dictionary<string, float>();
            /// <summary>
            /// Whether _EMISSION was already on, so removal switches it off only where this mod
            /// switched it on.
            /// </summary>
            public bool emissionWasOn;
        }

        /// <summary>
        /// Everything added to one ship on this client while it flies: light, shield dome,
        /// demister, audio and the changed materials. RemoveEffects undoes all of it.
        /// </summary>
        class ShipEffects
        {
            public GameObject lightObj;
            public Light light;
            public GameObject shieldObj;
            public ZNetView shieldView;
            public ShieldGenerator shield;
            public GameObject demisterObj;
            public ParticleSystemForceField mistField;
            public AudioSource audio;
            public List<SavedMaterial> materials = new List<SavedMaterial>();
            /// <summary>
            /// True until the visual and music fades reach full. After that SyncEffects stops
            /// writing material values and volume, so later edits to glow or volume do not reach a
            /// ship that has already faded in.
            /// </summary>
            public bool fading = true;
            public bool audioFading = true;
        }

        /// <summary>
        /// Binds config, builds the four chords, then applies the Harmony patches. Each target is
        /// looked up by name, and a missing one is logged and skipped, except
        /// Ship.CustomFixedUpdate, whose absence returns before any later patch.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            instance = this;
            ToggleKey = Config.Bind("1. Keys", "Toggle",
                new KeyboardShortcut(KeyCode.J),
                "Toggles flight on the ship whose helm you hold.");

            MuteKey = Config.Bind("1. Keys", "Mute music",
                new KeyboardShortcut(KeyCode.J, KeyCode.LeftShift),
                "Mutes or unmutes the ship's music for everyone, from the helm.");

            ShieldKey = Config.Bind("1. Keys", "Shield",
                new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt),
                "Raises or drops the shield dome on the ship whose helm you hold.");

            MistKey = Config.Bind("1. Keys", "Mist clearing",
                new KeyboardShortcut(KeyCode.J, KeyCode.LeftControl),
                "Turns the ship's mist clearing on or off, from the helm. Note this shares a " +
                "modifier with the default descend key, so descending while pressing the base key toggles it.");

            AscendKey = Config.Bind("1. Keys", "Ascend", KeyCode.Space,
                "Hold at the helm to climb. Jump is suppressed at the helm of a flying ship " +
                "so this does not release it.");
            DescendKey = Config.Bind("1. Keys", "Descend", KeyCode.LeftControl,
                "Hold at the helm to descend. Crouch is suppressed at the helm of a flying ship.");

            FlySpeed = Config.Bind("2. Flight", "Flight speed", 25f,
                "Metres per second at Full sail.");
            ClimbSpeed = Config.Bind("2. Flight", "Climb speed", 6f,
                "Metres per second while holding ascend or descend.");
            TurnSpeed = Config.Bind("2. Flight", "Turn speed", 45f,
                "Degrees per second at full rudder.");
            Acceleration = Config.Bind("2. Flight", "Acceleration seconds", 6f,
                "Seconds to build from standstill to full flight speed, and to slow back down. "
                + "0 = instant.");

            GlowIntensity = Config.Bind("3. Light", "Glow intensity", 0.7f,
                "Emission strength on the hull and sail.");
            LightIntensity = Config.Bind("3. Light", "Light intensity", 1.2f,
                "Brightness of the white point light carried by the ship.");
            LightRange = Config.Bind("3. Light", "Light range", 40f,
                "Radius the ship lights up around itself.");
            Shine = Config.Bind("3. Light", "Shine", 0f,
                "Surface smoothness while flying, 0 to 1. 0 leaves materials untouched. "
                + "Higher values look glossier but cause sparkly, spotty highlights on detailed textures.");
            FadeSeconds = Config.Bind("3. Light", "Fade-in seconds", 2.5f,
                "How long the glow and light take to reach full strength when flight starts. 0 = instant.");

            PlayAudio = Config.Bind("4. Audio", "Play audio", true,
                "Play an audio file while a ship is flying.");
            AudioFile = Config.Bind("4. Audio", "Audio file", "",
                "Audio file to play. Absolute path, or a filename next to this plugin. "
                + "Leave empty to auto-detect earendil.ogg / .wav / .mp3 in BepInEx/EarendilShip, then in the plugin folder. "
                + "OGG is the most reliable format.");
            Volume = Config.Bind("4. Audio", "Volume", 0.4f,
                "Playback volume, 0 to 1.");
            MusicFadeSeconds = Config.Bind("4. Audio", "Music fade-in seconds", 3f,
                "How long the music takes to reach full volume when flight starts. 0 = instant.");
            LoopAudio = Config.Bind("4. Audio", "Loop", true,
                "Repeat until flight is switched off.");
            AudioFromShip = Config.Bind("4. Audio", "Play from ship", true,
                "Positional audio emitted by the ship. Disable for flat non-positional playback.");

            AllowPassengerJump = Config.Bind("2. Flight", "Passengers may jump", true,
                "Let everyone aboard a flying ship jump. The ship's velocity is carried "
                + "under them while they are in the air, so a jump does not leave the deck "
                + "behind. The captain never jumps: at the helm that key ascends "
                + "and would drop the rudder.");

            EnableShield = Config.Bind("6. Shield", "Shield", true,
                "Allow a shield generator dome over a flying ship, held at full power without fuel. "
                + "The dome starts down and is raised from the helm with the shield key.");
            ShieldRadius = Config.Bind("6. Shield", "Shield radius", 0f,
                "Dome radius in metres. 0 fits it to the hull: the ship's own half-length "
                + "plus the margin below, so it covers the deck and no more.");
            ShieldMargin = Config.Bind("6. Shield", "Shield margin", 4f,
                "Metres of dome beyond the hull when the radius is fitted automatically.");
            ShieldPrefab = Config.Bind("6. Shield", "Shield prefab", "",
                "Name of the prefab to take the dome from. Empty picks one automatically. "
                + "Every candidate found is listed in the log at startup.");
            ShieldHeight = Config.Bind("6. Shield", "Shield height", 2f,
                "Height of the dome's centre above the ship, in metres.");
            EnableMist = Config.Bind("7. Mist", "Clear mist", true,
                "Clear Mistlands mist around a flying ship.");
            MistRadius = Config.Bind("7. Mist", "Mist clearing radius", 70f,
                "Radius cleared, in metres. A wisplight clears 20, so this is three and a half of them.");
            LogPerformance = Config.Bind("5. Diagnostics", "Log performance", false,
                "Periodically log the CPU time and memory used by this mod.");
            PerformanceInterval = Config.Bind("5. Diagnostics", "Performance log interval", 10f,
                "Seconds between performance log lines.");
            // Chords are built after the entries they read; OnSettingChanged keeps them in step
            // with later edits.
            toggleChord = new Chord(ToggleKey);
            muteChord = new Chord(MuteKey);
            shieldChord = new Chord(ShieldKey);
            mistChord = new Chord(MistKey);
            Config.SettingChanged += OnSettingChanged;
            // Seeded from config so the first Update sees no off-to-on change; the window itself
            // starts on the next line.
            perfEnabled = LogPerformance.Value;
            ResetPerfWindow();

            try
            {
                // Patches applied before an exception stay in place; the catch below only logs.
                var harmony = new Harmony(GUID);
                MethodInfo shipTick = AccessTools.Method(typeof(Ship), "CustomFixedUpdate");
                if (shipTick == null)
                {
                    Log.LogError("Ship.CustomFixedUpdate not found. The mod is inactive.");
                    return;
                }
                harmony.Patch(shipTick, postfix: new HarmonyMethod(
                    AccessTools.Method(typeof(EarendilPlugin), "ShipUpdatePostfix")));
                Log.LogInfo("Patched Ship.CustomFixedUpdate for flight and effects.");

                // Jump and crouch would release the helm; the patch withholds them so the
                // ascend and descend keys can be held there.
                MethodInfo setControls = AccessTools.Method(typeof(Player), "SetControls");
                if (setControls == null)
                {
                    Log.LogWarning("Player.SetControls not found. Ascend will also release the helm.");
                }
                else
                {
                    harmony.Patch(setControls, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(EarendilPlugin), "PlayerControlsPrefix")));
                    Log.LogInfo("Patched Player.SetControls to free ascend/descend keys.");
                }

                MethodInfo charTick = AccessTools.Method(typeof(Character), "CustomFixedUpdate");
                if (charTick == null)
                {
                    Log.LogWarning("Character.CustomFixedUpdate not found. Jumping aboard will throw you off.");
                }
                else
                {
                    harmony.Patch(charTick, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(EarendilPlugin), "CharacterTickPostfix")));
                    Log.LogInfo("Patched Character.CustomFixedUpdate to carry jumping passengers.");
                }

                // Without this the character keeps the velocity they had on the deck while
                // the ship under them has already moved on.
                MethodInfo groundForce = AccessTools.Method(typeof(Character), "ApplyGroundForce");
                if (groundForce == null)
                {
                    Log.LogWarning("Character.ApplyGroundForce not found. Steering a jump aboard will drag you off.");
                }
                else
                {
                    harmony.Patch(groundForce, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(EarendilPlugin), "GroundForcePostfix")));
                    Log.LogInfo("Patched Character.ApplyGroundForce to steer jumps in the ship's frame.");
                }

                MethodInfo shieldUpdate = AccessTools.Method(typeof(ShieldGenerator), "Update");
                if (shieldUpdate == null)
                {
                    Log.LogWarning("ShieldGenerator.Update not found. The dome will not follow the ship.");
                }
                else
                {
                    harmony.Patch(shieldUpdate, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(EarendilPlugin), "ShieldUpdatePrefix")));
                    Log.LogInfo("Patched ShieldGenerator.Update to keep the dome with the ship.");
                }

                // UpdateSail is patched only when this delegate binds, since the prefix calls it
                // without a null check.
                MethodInfo sailSize = AccessTools.Method(typeof(Ship), "UpdateSailSize");
                if (sailSize != null)
                {
                    try
                    {
                        // A null target gives an open delegate over the instance method: the Ship
                        // passed first becomes the instance.
                        updateSailSize = (Action<Ship, float>)Delegate.CreateDelegate(
                            typeof(Action<Ship, float>), null, sailSize);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("Could not bind Ship.UpdateSailSize: " + ex.Message);
                    }
                }
                MethodInfo updateSail = AccessTools.Method(typeof(Ship), "UpdateSail");
                if (updateSail == null || updateSailSize == null)
                {
                    Log.LogWarning("Ship sail internals not found. Sails will follow the helm while flying.");
                }
                else
                {
                    harmony.Patch(updateSail, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(EarendilPlugin), "UpdateSailPrefix")));
                    Log.LogInfo("Patched Ship.UpdateSail for full, straight sails.");
                }
            }
            catch (Exception e)
            {
                Log.LogError($"Harmony patch failed: {e}");
            }
        }

        /// <summary>
        /// Runs on every setting change, whichever entry changed, and re-reads all four shortcuts.
        /// </summary>
        static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            toggleChord.Refresh();
            muteChord.Refresh();
            shieldChord.Refresh();
            mistChord.Refresh();
        }

        /// <summary>
        /// Per frame on this client: prunes unloaded ships, tests the four chords and writes the
        /// matching ZDO flag, then reports performance once the interval has passed. Keys are read
        /// here rather than in the fixed tick, since GetKeyDown is true for one rendered frame.
        /// </summary>
        void Update()
        {
            // Read every frame, so switching logging on or off applies to the next calls.
            // Switching it on starts a new window, so the first report covers only logged time.
            bool wasEnabled = perfEnabled;
            perfEnabled = LogPerformance.Value;
            if (perfEnabled && !wasEnabled) ResetPerfWindow();
            long perfStart = PerfBegin();
            try
            {
                PruneUnloadedShips();
                if (ChordDown(toggleChord))
                {
                    Toggle();
                }
                if (ChordDown(muteChord))
                {
                    ToggleMute();
                }
                if (ChordDown(shieldChord))
                {
                    ToggleFlag(KeyShield, ShieldDefault, "The shield closes over her.", "The shield opens.");
                }
                if (ChordDown(mistChord))
                {
                    ToggleFlag(KeyMist, MistDefault, "The mist draws back.", "The mist returns.");
                }
            }
            finally
            {
                PerfEnd(perfUpdate, perfStart);
            }

            // Tested outside the timed block, so building a report is not counted against the
            // Update counter.
            if (perfEnabled && Time.realtimeSinceStartup - perfWindowStart >= PerformanceInterval.Value)
                ReportPerformance();
        }

        // --- Flight state -------------------------------------------------

        static ZNetView GetNetView(Ship ship)
        {
            // Null for a ship with no net view or an invalid one; callers treat that as not flying
            // or not writable.
            var nv = ship.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return null;
            return nv;
        }

        /// <summary>
        /// Reads the shared flag, so every client gets the same answer whoever set it. A null ship
        /// reads as not flying.
        /// </summary>
        static bool IsFlying(Ship ship)
        {
            if (ship == null) return false;
            var nv = GetNetView(ship);
            return nv != null && nv.GetZDO().GetBool(KeyActive, false);
        }

        // The ship whose helm this client holds, claiming ownership of it,
        // and the ZDO we will write to.
        static ZDO TakeCommand()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;
            Ship ship = player.GetControlledShip();
            if (ship == null) return null;
            var nv = GetNetView(ship);
            if (nv == null) return null;
            // Claiming first makes this client the owner that writes the ZDO and, through FlyTick,
            // the one that moves the ship.
            nv.ClaimOwnership();
            return nv.GetZDO();
        }

        static void ToggleMute()
        {
            ZDO zdo = TakeCommand();
            if (zdo == null) return;
            // Flips the stored value, defaulting to unmuted; SyncEffects applies it to each
            // client's AudioSource on the next tick.
            bool muted = !zdo.GetBool(KeyMuted, false);
            zdo.Set(KeyMuted, muted);
            Message(muted ? "The music is silenced." : "The music returns.");
        }

        static void Toggle()
        {
            ZDO zdo = TakeCommand();
            if (zdo == null) return;

            bool active = !zdo.GetBool(KeyActive, false);
            zdo.Set(KeyActive, active);
            // Start time in milliseconds of network time, written only when switching on. Fades
            // and the music offset count from it on every client; switching off leaves the old
            // value, and the next start overwrites it.
            if (active) zdo.Set(KeyStartMs, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));

            Message(active ? "Earendil rises." : "The light fades.");
        }

        /// <summary>
        /// True only on the frame the main key goes down with exactly the chord's modifiers held.
        /// Example: toggle is J alone, so J with LeftControl held fails at the LeftControl slot,
        /// and only the mist chord fires.
        /// </summary>
        static bool ChordDown(Chord chord)
        {
            if (chord == null) return false;
            // A chord whose main key is None never fires.
            if (chord.main == KeyCode.None) return false;
            if (!Input.GetKeyDown(chord.main)) return false;
            for (int i = 0; i < ModifierKeys.Length; i++)
            {
                if (chord.wanted[i] != Input.GetKey(ModifierKeys[i])) return false;
            }
            return true;
        }

        static void ToggleFlag(string key, bool fallback, string onMessage, string offMessage)
        {
            ZDO zdo = TakeCommand();
            if (zdo == null) return;
            // The fallback must match the one UpdateSubsystems reads, or the first press would
            // appear to do nothing.
            bool on = !zdo.GetBool(key, fallback);
            zdo.Set(key, on);
            Message(on ? onMessage : offMessage);
        }

        // --- Passenger carry ----------------------------------------------

        // Runs after Character.CustomFixedUpdate. While a passenger is in the air above a
        // flying ship, the ship's movement since the last step is added to their velocity,
        // so a jump does not leave the deck behind. Only the local player, whose physics
        // this client integrates.
        public static void CharacterTickPostfix(Character __instance, float dt)
        {
            // Remote characters return before timing starts, so they add nothing to the carry
            // counter.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            long perfStart = PerfBegin();
            try
            {
                CarryTick(dt);
            }
            finally
            {
                PerfEnd(perfCarry, perfStart);
            }
        }

        /// <summary>
        /// Works as a small state machine on carryShip. Null means not carrying; while the player
        /// stands on a flying deck it tracks the anchor; while the player is airborne above the
        /// ship it feeds velocity. It is cleared on landing, attaching, leaving the ship's volumes
        /// or the ship no longer flying.
        /// </summary>
        static void CarryTick(float dt)
        {
            Player player = Player.m_localPlayer;
            Ship standingOn = player.GetStandingOnShip();
            bool onFlyingShip = standingOn != null && IsFlying(standingOn);

            if (onFlyingShip && carryShip != standingOn)
            {
                // Took off, or arrived at a new ship. No velocity to carry yet.
                carryShip = standingOn;
                // The anchor is the player's spot in ship space, and its world copy is where that
                // spot is now, so the next step's difference is ship motion alone.
                carryAnchorLocal = standingOn.transform.InverseTransformPoint(player.transform.position);
                carryAnchorWorld = standingOn.transform.TransformPoint(carryAnchorLocal);
                carryLastVel = Vector3.zero;
                return;
            }
            if (carryShip == null) return;

            // Once off the deck, keep carrying only while they are still in the air
            // above a ship that is still flying.
            if (!onFlyingShip && (player.IsOnGround() || player.IsAttached()
                || player.InNumShipVolumes <= 0 || !IsFlying(carryShip)))
            {
                // Clearing carryShip also stops GroundForcePostfix, which returns when it is null.
                carryShip = null;
                carryLastVel = Vector3.zero;
                return;
            }

            Transform t = carryShip.transform;
            Vector3 current = t.TransformPoint(carryAnchorLocal);
            // A dt of 0 yields no velocity instead of a division by zero. Example: the anchor
            // moving 0.5 m in a 0.02 s step gives 25 m/s.
            Vector3 shipVel = dt > 0f ? (current - carryAnchorWorld) / dt : Vector3.zero;
            carryAnchorWorld = current;

            // A jump of the ship's transform would launch the passenger; such a step
            // carries nothing.
            if (shipVel.magnitude > CarrySaneSpeed)
            {
                carryLastVel = Vector3.zero;
                return;
            }

            if (onFlyingShip)
            {
                // Still on deck: rigid, and the anchor follows so the next jump starts fresh.
                carryAnchorLocal = t.InverseTransformPoint(player.transform.position);
                carryAnchorWorld = t.TransformPoint(carryAnchorLocal);
                // Counted as already given, since on the deck the player moves with the hull; a
                // jump then starts with the deck's velocity accounted for.
                carryLastVel = shipVel;
                return;
            }

            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body == null) { carryShip = null; return; }

            // Everything the ship added this frame beyond what we already counted.
            body.linearVelocity = body.linearVelocity + (shipVel - carryLastVel);
            // Example: jumping at 20 m/s and the ship then speeding to 21 m/s adds 1 m/s once. A
            // ship holding steady adds nothing here and is carried through GroundForcePostfix
            // instead.
            carryLastVel = shipVel;
        }

        // Character.ApplyGroundForce sets the velocity every fixed step, so while airborne
        // the ship's velocity is added to it there as well.
        public static void GroundForcePostfix(Character __instance, ref Vector3 vel)
        {
            // Only the local player, and only while a carry is live; on the ground the deck itself
            // moves them.
            if (carryShip == null || __instance != Player.m_localPlayer) return;
            if (__instance.IsOnGround()) return;
            // Adds the ship velocity as last measured, so steering in the air is relative to the
            // deck.
            vel += carryLastVel;
        }

        // --- Shield and mist ----------------------------------------------

        static void UpdateSubsystems(Ship ship, ShipEffects fx)
        {
            var nv = GetNetView(ship);
            ZDO zdo = nv != null ? nv.GetZDO() : null;

            // With no valid ZDO, both shield and mist read as on whenever config enables them.
            // This runs each tick of a flying ship on every client.
            bool shieldOn = EnableShield.Value && (zdo == null || zdo.GetBool(KeyShield, ShieldDefault));
            if (shieldOn && fx.shieldObj == null)
            {
                CreateShield(ship, fx);
            }
            else if (!shieldOn && fx.shieldObj != null)
            {
                DestroyShield(fx);
            }

            bool mistOn = EnableMist.Value && (zdo == null || zdo.GetBool(KeyMist, MistDefault));
            if (mistOn && fx.demisterObj == null)
            {
                CreateDemister(ship, fx);
            }
            else if (!mistOn && fx.demisterObj != null)
            {
                UnityEngine.Object.Destroy(fx.demisterObj);
                fx.demisterObj = null;
                fx.mistField = null;
            }

            // Mist radius follows live config edits; the shield radius is fixed when the dome is
            // created.
            if (fx.mistField != null && fx.mistField.endRange != MistRadius.Value)
                fx.mistField.endRange = MistRadius.Value;
        }

        static bool IsUsableShield(ShieldGenerator shield)
        {
            // Usable only if the dome, the flare and every particle and coloured-light entry are
            // assigned; an empty array still passes.
            if (shield.m_shieldDome == null || shield.m_energyParticlesFlare == null) return false;
            if (shield.m_energyParticles == null || shield.m_coloredLights == null) return false;
            for (int i = 0; i < shield.m_energyParticles.Length; i++)
            {
                if (shield.m_energyParticles[i] == null) return false;
            }
            for (int i = 0; i < shield.m_coloredLights.Length; i++)
            {
                if (shield.m_coloredLights[i] == null) return false;
            }
            return true;
        }

        static GameObject FindShieldPrefab()
        {
            // A cached result or cached failure returns at once; neither is revisited if the
            // Shield prefab setting changes later.
            if (shieldPrefab != null || shieldPrefabMissing) return shieldPrefab;
            ZNetScene scene = ZNetScene.instance;
            // Returns without setting the failure flag, so a call before the scene has prefabs
            // tries again later.
            if (scene == null || scene.m_prefabs == null) return null;

            string wanted = ShieldPrefab.Value;
            GameObject fallback = null;
            var found = new List<string>();
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab == null) continue;
                ShieldGenerator generator = prefab.GetComponent<ShieldGenerator>();
                if (generator == null) continue;

                bool usable = IsUsableShield(generator);
                found.Add(prefab.name + (usable ? "" : " (incomplete)"));
                // With a name configured, only exact matches are taken, the last one winning, and
                // fallback is never set, so an unmatched name ends with no shield. With no name,
                // the first usable generator is chosen and the first one not chosen is kept, so
                // with none usable the first incomplete generator is used.
                if (!string.IsNullOrEmpty(wanted))
                {
                    if (prefab.name == wanted) shieldPrefab = prefab;
                }
                else if (usable && shieldPrefab == null)
                {
                    shieldPrefab = prefab;
                }
                else if (fallback == null)
                {
                    fallback = prefab;
                }
            }

            if (found.Count == 0)
            {
                shieldPrefabMissing = true;
                Log.LogWarning("No ShieldGenerator prefab found. The ship carries no shield.");
                return null;
            }
            Log.LogInfo("Shield generator prefabs: " + string.Join(", ", found.ToArray()) + ".");

            if (shieldPrefab == null)
            {
                if (!string.IsNullOrEmpty(wanted))
                    Log.LogWarning("Configured shield prefab '" + wanted + "' was not found.");
                shieldPrefab = fallback;
            }
            if (shieldPrefab == null)
            {
                shieldPrefabMissing = true;
                Log.LogWarning("No usable ShieldGenerator prefab. The ship carries no shield.");
                return null;
            }
            Log.LogInfo("Shield generator prefab: " + shieldPrefab.name + ".");
            return shieldPrefab;
        }

        /// <summary>
        /// Clones the generator prefab under the ship, strips it to decoration, fixes it at full
        /// power and sizes it, then activates it.
        /// </summary>
        static void CreateShield(Ship ship, ShipEffects fx)
        {
            GameObject prefab = FindShieldPrefab();
            if (prefab == null) return;

            // Cloned inactive so nothing on it wakes before it is stripped.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject clone;
            try
            {
                clone = UnityEngine.Object.Instantiate(prefab, ship.transform, false);
            }
            finally
            {
                // Restored in finally so the scene prefab is never left inactive, even if
                // Instantiate throws.
                prefab.SetActive(wasActive);
            }
            clone.name = "EarendilShield";
            clone.transform.localPosition = new Vector3(0f, ShieldHeight.Value, 0f);
            clone.transform.localRotation = Quaternion.identity;
            // The order matters: the clone's components wake only at SetActive(true) below, and by
            // then its network view, colliders and building parts are gone.
            StripShieldClone(clone);

            ShieldGenerator shield = clone.GetComponent<ShieldGenerator>();
            if (shield == null)
            {
                UnityEngine.Object.Destroy(clone);
                return;
            }

            // Full power, and nothing spends it.
            shield.m_defaultFuel = shield.m_maxFuel;
            shield.m_fuelPerDamage = 0f;
            shield.m_offWhenNoFuel = false;

            // A configured radius wins. Zero or below falls back to FitRadius, and a fitted 0,
            // meaning no solid colliders, leaves the prefab's own radii.
            float radius = ShieldRadius.Value > 0f ? ShieldRadius.Value : FitRadius(ship);
            if (radius > 0f)
            {
                shield.m_maxShieldRadius = radius;
                // The minimum is lowered if needed so it never exceeds the new maximum.
                shield.m_minShieldRadius = Mathf.Min(shield.m_minShieldRadius, radius);
            }

            HideShieldModel(clone, shield);
            clone.SetActive(true);
            fx.shieldObj = clone;
            // The ship's view is kept so DestroyShield can unregister the shield RPCs from it, the
            // clone's own view having been stripped.
            fx.shieldView = GetNetView(ship);
            fx.shield = shield;
            // Recorded by reference so the ShieldGenerator.Update prefix touches only these domes.
            ourShields.Add(shield);
            Log.LogInfo($"Shield raised on {ship.name} at radius {shield.m_maxShieldRadius}.");
        }

        // Half the hull's horizontal extent, from the corners of every solid collider,
        // plus the margin.
        static float FitRadius(Ship ship)
        {
            // Collider bounds are world-space boxes, so each of the eight corners is brought into
            // ship space and the largest |x| or |z| kept. Example: a hull collider reaching 10 m
            // fore and aft of centre and 3 m to each side gives 10, plus the default 4 m margin, a
            // radius of 14.
            Transform t = ship.transform;
            float half = 0f;
            bool any = false;
            foreach (Collider c in ship.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                Bounds b = c.bounds;
                Vector3 center = b.center;
                Vector3 ext = b.extents;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the low or high side on x, y and z, covering all
                    // eight corners.
                    Vector3 corner = new Vector3(
                        center.x + ((i & 1) == 0 ? -ext.x : ext.x),
                        center.y + ((i & 2) == 0 ? -ext.y : ext.y),
                        center.z + ((i & 4) == 0 ? -ext.z : ext.z));
                    Vector3 local = t.InverseTransformPoint(corner);
                    half = Mathf.Max(half, Mathf.Abs(local.x));
                    half = Mathf.Max(half, Mathf.Abs(local.z));
                    any = true;
                }
            }
            // No enabled solid collider gives 0, which CreateShield reads as keeping the prefab's
            // radius.
            if (!any) return 0f;
            return half + ShieldMargin.Value;
        }

        // Everything of the generator but its dome is switched off: renderers, lights, sounds.
        static void HideShieldModel(GameObject clone, ShieldGenerator shield)
        {
            // The dome counts only if it lies inside the clone; otherwise every renderer, light
            // and audio source in the clone is disabled.
            Transform dome = shield.m_shieldDome != null ? shield.m_shieldDome.transform : null;
            if (dome != null && !dome.IsChildOf(clone.transform)) dome = null;

            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (dome == null || !renderers[i].transform.IsChildOf(dome)) renderers[i].enabled = false;
            }
            Light[] lights = clone.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (dome == null || !lights[i].transform.IsChildOf(dome)) lights[i].enabled = false;
            }
            AudioSource[] sources = clone.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                if (dome == null || !sources[i].transform.IsChildOf(dome)) sources[i].enabled = false;
            }
            Log.LogInfo("Shield model hidden" + (dome != null ? ", dome kept." : "; no dome of its own."));
        }

        /// <summary>
        /// Before each ShieldGenerator.Update, a dome made by this mod gets its private
        /// m_radiusSent set to float.MinValue; other generators pass through unchanged. The Count
        /// test skips the set lookup when no dome exists.
        /// </summary>
        public static void ShieldUpdatePrefix(ShieldGenerator __instance, ref float ___m_radiusSent)
        {
            if (ourShields.Count > 0 && ourShields.Contains(__instance))
                ___m_radiusSent = float.MinValue;
        }

        /// <summary>
        /// Each part is checked on its own, so this can run when no dome was made, as RemoveEffects
        /// does for every ship.
        /// </summary>
        static void DestroyShield(ShipEffects fx)
        {
            if (fx.shieldObj != null)
            {
                UnityEngine.Object.Destroy(fx.shieldObj);
                fx.shieldObj = null;
            }
            if (fx.shield != null)
            {
                ourShields.Remove(fx.shield);
                fx.shield = null;
            }
            // Unregistering needs a live view; a view on an unloaded ship is just dropped.
            if (fx.shieldView != null && fx.shieldView.IsValid())
            {
                for (int i = 0; i < ShieldRpcs.Length; i++) fx.shieldView.Unregister(ShieldRpcs[i]);
            }
            fx.shieldView = null;
        }

        // The clone is decoration only: no collision, no network identity, no building.
        static void StripShieldClone(GameObject clone)
        {
            // Colliders are disabled rather than removed, so the clone has no collision.
            foreach (Collider c in clone.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
            StripComponents(clone.GetComponentsInChildren<ZNetView>(true));
            StripComponents(clone.GetComponentsInChildren<ZSyncTransform>(true));
            StripComponents(clone.GetComponentsInChildren<Piece>(true));
            StripComponents(clone.GetComponentsInChildren<WearNTear>(true));
            StripComponents(clone.GetComponentsInChildren<Destructible>(true));
            StripComponents(clone.GetComponentsInChildren<StaticPhysics>(true));
        }

        static void StripComponents(Component[] components)
        {
            for (int i = 0; i < components.Length; i++)
            {
                // DestroyImmediate rather than Destroy: a deferred destroy would still leave these
                // components in place when CreateShield activates the clone in the same call.
                if (components[i] != null) UnityEngine.Object.DestroyImmediate(components[i]);
            }
        }

        static void CreateDemister(Ship ship, ShipEffects fx)
        {
            GameObject go = new GameObject("EarendilDemister");
            go.transform.SetParent(ship.transform, false);
            // Centred 2 m above the ship's origin. The sphere's negative gravity pushes particles
            // away from its centre out to endRange, and Demister is added alongside the field.
            go.transform.localPosition = new Vector3(0f, 2f, 0f);
            ParticleSystemForceField field = go.AddComponent<ParticleSystemForceField>();
            field.shape = ParticleSystemForceFieldShape.Sphere;
            field.startRange = 0f;
            field.endRange = MistRadius.Value;
            field.gravity = new ParticleSystem.MinMaxCurve(-1f);
            go.AddComponent<Demister>();
            fx.demisterObj = go;
            fx.mistField = field;
            Log.LogInfo($"Mist clearing on {ship.name} at {MistRadius.Value} metres.");
        }

        // --- Flight -------------------------------------------------------

        public static void ShipUpdatePostfix(Ship __instance)
        {
            long perfStart = PerfBegin();
            try
            {
                FlyTick(__instance);
            }
            finally
            {
                PerfEnd(perfShipTick, perfStart);
            }
        }

        /// <summary>
        /// Effects are synced on every client before any ownership check, so passengers and
        /// onlookers see glow, light and music too; only the owner goes on to move the body.
        /// </summary>
        static void FlyTick(Ship ship)
        {
            bool flying = IsFlying(ship);
            SyncEffects(ship, flying);

            Rigidbody body = ship.GetComponent<Rigidbody>();
            ZNetView nv = GetNetView(ship);
            if (body == null || nv == null) return;

            if (!flying)
            {
                // Gravity is restored only on ships this client switched off, leaving every other
                // ship's setting alone.
                if (gravityOff.Remove(ship)) body.useGravity = true;
                return;
            }

            Player player = Player.m_localPlayer;
            bool atHelm = player != null && player.GetControlledShip() == ship;

            // Follow the helm with ownership, exactly as steering would.
            if (atHelm && !nv.IsOwner()) nv.ClaimOwnership();
            // A client that is neither at the helm nor the owner stops here.
            if (!nv.IsOwner()) return;

            // Set on every owned tick; the set records it so landing can undo it.
            body.useGravity = false;
            gravityOff.Add(ship);

            // Ascend and descend, read straight from the keys at the helm.
            float vertical = 0f;
            if (atHelm)
            {
                // Ascend wins when both are held. Neither held gives 0, so with gravity off the
                // ship holds its altitude.
                if (Input.GetKey(AscendKey.Value)) vertical = ClimbSpeed.Value;
                else if (Input.GetKey(DescendKey.Value)) vertical = -ClimbSpeed.Value;
            }

            // Forward speed from the sail setting.
            float target = 0f;
            // Any other setting keeps 0, so the ship slows to a halt. Back gives -0.3, that is 7.5
            // m/s in reverse at the default 25 m/s.
            switch (ship.GetSpeedSetting())
            {
                case Ship.Speed.Full: target = 1.0f; break;
                case Ship.Speed.Half: target = 0.6f; break;
                case Ship.Speed.Slow: target = 0.3f; break;
                case Ship.Speed.Back: target = -0.3f; break;
            }

            // Horizontal = current heading, flattened.
            Vector3 forward = ship.transform.forward;
            forward.y = 0f;
            // Skipped when the flattened heading is near zero.
            if (forward.sqrMagnitude > 0.0001f) forward.Normalize();

            Vector3 vel = body.linearVelocity;
            vel.y = 0f;

            // Accelerate instead of stepping. Rate is FlySpeed per Acceleration seconds.
            float along = Vector3.Dot(vel, forward);
            float max = target * FlySpeed.Value;
            float accel = Acceleration.Value;
            // Example: flight speed 25 over 6 s gives about 4.17 m/s², roughly 0.083 m/s per 0.02
            // s step; from rest Full is reached in 6 s and Half, 15 m/s, in 3.6 s.
            float next = accel <= 0f
                ? max
                : Mathf.MoveTowards(along, max, (FlySpeed.Value / accel) * Time.fixedDeltaTime);

            Vector3 v = forward * next;
            v.y = vertical;
            // Vertical speed is set outright rather than added, so releasing the key stops the
            // climb at once.
            body.linearVelocity = v;

            // Yaw from the rudder, as the hull would turn with the helm.
            float rudder = ship.GetRudderValue();
            // Pitch and roll spin are zeroed. Full rudder at the default 45 degrees per second is
            // about 0.785 rad/s of yaw.
            body.angularVelocity = new Vector3(0f, rudder * TurnSpeed.Value * Mathf.Deg2Rad, 0f);

            // Keep the hull level: wind, waves and hard hits would otherwise roll it.
            Vector3 heading = ship.transform.eulerAngles;
            Quaternion level = Quaternion.Euler(0f, heading.y, 0f);
            // Each step covers 4 × fixedDeltaTime of the way to level, 8% at a 0.02 s step, so a
            // tilt settles over about a second while yaw is kept.
            body.MoveRotation(Quaternion.Slerp(body.rotation, level, Time.fixedDeltaTime * 4f));
        }

        // The sail. While flying it is sized as at Full and the mast turns to face straight
        // ahead instead of into the wind; the original method is skipped.
        public static bool UpdateSailPrefix(Ship __instance, float __0, ref Ship.Speed ___m_speed)
        {
            long perfStart = PerfBegin();
            try
            {
                // Returning true runs the game's own sail code for ships that are not flying.
                if (!IsFlying(__instance)) return true;

                Ship.Speed saved = ___m_speed;
                // Full is forced only for the size call and restored in finally, so the real
                // setting, which FlyTick reads for speed, is untouched.
                ___m_speed = Ship.Speed.Full;
                try
                {
                    updateSailSize(__instance, __0);
                }
                finally
                {
                    ___m_speed = saved;
                }

                GameObject mast = __instance.m_mastObject;
                if (mast != null)
                {
                    // The mast faces opposite the hull's forward, keeping the hull's up, and turns
                    // toward that at 90 × __0 degrees per call rather than snapping.
                    Quaternion destination = Quaternion.LookRotation(
                        -__instance.transform.forward, __instance.transform.up);
                    mast.transform.rotation = Quaternion.RotateTowards(
                        mast.transform.rotation, destination,
                        90f * __0);
                }
                // false skips the original UpdateSail.
                return false;
            }
            finally
            {
                PerfEnd(perfSail, perfStart);
            }
        }

        // At the helm of a flying ship jump and crouch are withheld. Passengers lose
        // them too, unless passengers may jump.
        public static void PlayerControlsPrefix(Player __instance, ref bool jump, ref bool crouch)
        {
            long perfStart = PerfBegin();
            try
            {
                // Only the local player's inputs are altered.
                if (__instance != Player.m_localPlayer) return;

                // GetControlledShip is null away from the helm, which IsFlying reads as false, so
                // passengers fall through to the check below.
                if (IsFlying(__instance.GetControlledShip()))
                {
                    jump = false;
                    crouch = false;
                    return;
                }

                if (AllowPassengerJump.Value) return;
                // Standing on a flying deck with passenger jumps disabled: jump and crouch are
                // both withheld.
                if (IsFlying(__instance.GetStandingOnShip())) { jump = false; crouch = false; }
            }
            finally
            {
                PerfEnd(perfControls, perfStart);
            }
        }

        static void SyncEffects(Ship ship, bool flying)
        {
            // Builds effects on the first flying tick and removes them on the first grounded one.
            // While flying it updates the subsystems, the fade until complete, and the mute flag
            // every tick, so a mute from the helm reaches each client.
            ShipEffects fx;
            bool had = effects.TryGetValue(ship, out fx);

            if (flying && !had)
            {
                fx = ApplyEffects(ship);
                effects[ship] = fx;
                had = true;
            }
            else if (!flying && had)
            {
                RemoveEffects(fx);
                effects.Remove(ship);
                return;
            }
            if (!flying) return;

            UpdateSubsystems(ship, fx);

            if (fx.fading) UpdateFade(ship, fx);

            if (fx.audio != null)
            {
                var nv = GetNetView(ship);
                fx.audio.mute = nv != null && nv.GetZDO().GetBool(KeyMuted, false);
                if (fx.audioFading) UpdateMusicFade(ship, fx);
            }
        }

        static void UpdateMusicFade(Ship ship, ShipEffects fx)
        {
            // Music fades from the same ZDO start time as the visuals, with its own duration.
            float p = FadeProgress(ship, MusicFadeSeconds.Value);
            fx.audio.volume = Volume.Value * Ease(p);
            if (p >= 1f) fx.audioFading = false;
        }

        static float Ease(float t)
        {
            // Smoothstep: 0 and 1 map to themselves with flat ends; 0.25 gives 0.15625 and 0.5
            // gives 0.5.
            return t * t * (3f - 2f * t);
        }

        static float FadeProgress(Ship ship, float duration)
        {
            // A zero duration or no network means full at once. Example: started at 100000 ms, now
            // 101.25 s, duration 2.5 s gives 1.25 / 2.5 = 0.5.
            if (duration <= 0f || ZNet.instance == null) return 1f;
            var nv = GetNetView(ship);
            if (nv == null) return 1f;

            long startMs = nv.GetZDO().GetLong(KeyStartMs, 0);
            // A missing start time counts as done, so a flag set without one shows full effects at
            // once.
            if (startMs <= 0) return 1f;

            double elapsed = ZNet.instance.GetTimeSeconds() - (startMs / 1000.0);
            // Clamped, so a clock behind the start gives 0 and any time past the duration gives 1.
            return Mathf.Clamp01((float)(elapsed / duration));
        }

        static void UpdateFade(Ship ship, ShipEffects fx)
        {
            float progress = FadeProgress(ship, FadeSeconds.Value);
            float t = Ease(progress);

            // Each captured property lerps from its original toward its target by the eased
            // progress.
            for (int i = 0; i < fx.materials.Count; i++)
            {
                SavedMaterial entry = fx.materials[i];
                if (entry.mat == null) continue;

                foreach (var kv in entry.colors)
                    entry.mat.SetColor(kv.Key, Color.Lerp(kv.Value, entry.colorTargets[kv.Key], t));
                foreach (var kv in entry.floats)
                    entry.mat.SetFloat(kv.Key, Mathf.Lerp(kv.Value, entry.floatTargets[kv.Key], t));
            }

            if (fx.light != null)
                fx.light.intensity = LightIntensity.Value * t;

            // Once at 1, values stay as last written; SyncEffects stops calling this.
            if (progress >= 1f) fx.fading = false;
        }

        // --- Effects ------------------------------------------------------

        static ShipEffects ApplyEffects(Ship ship)
        {
            ShipEffects fx = new ShipEffects();

            // Every property changed is saved exactly as it was, so removal puts every
            // material back as loaded.
            var matched = new Dictionary<string, int>();
            // Renderer.materials returns per-renderer instances, so these edits reach this ship's
            // renderers and not the shared assets.
            foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;

                    var entry = new SavedMaterial();
                    entry.mat = m;

                    // Tint heads to white and emission to white scaled by glow; whichever members
                    // of each pair a material has are captured.
                    for (int t = 0; t < TintProps.Length; t++)
                        CaptureColor(entry, TintProps[t], Color.white, matched);
                    for (int t = 0; t < EmissionProps.Length; t++)
                        CaptureColor(entry, EmissionProps[t], Color.white * GlowIntensity.Value, matched);

                    if (Shine.Value > 0f)
                    {
                        // Specular tint approaches white, which is what raises the highlight.
                        if (m.HasProperty(SpecProp))
                        {
                            Color original = m.GetColor(SpecProp);
                            CaptureColor(entry, SpecProp, Color.Lerp(original, Color.white, Shine.Value), matched);
                        }
                        for (int t = 0; t < GlossProps.Length; t++)
                        {
                            string prop = GlossProps[t];
                            if (!m.HasProperty(prop)) continue;
                            float original = m.GetFloat(prop);
                            entry.floats[prop] = original;
                            // Max keeps an already glossier material from being dulled: an
                            // original 0.6 with Shine 0.3 stays 0.6.
                            entry.floatTargets[prop] = Mathf.Max(original, Shine.Value);
                            Count(matched, prop);
                        }
                    }

                    entry.emissionWasOn = m.IsKeywordEnabled("_EMISSION");
                    // Emission is switched on for every material, even one where no emission
                    // property matched.
                    m.EnableKeyword("_EMISSION");
                    fx.materials.Add(entry);
                }
            }

            fx.lightObj = new GameObject("EarendilLight");
            fx.lightObj.transform.SetParent(ship.transform, false);
            // Above the deck.
            fx.lightObj.transform.localPosition = new Vector3(0f, 3f, 0f);
            fx.light = fx.lightObj.AddComponent<Light>();
            fx.light.type = LightType.Point;
            fx.light.color = Color.white;
            // Starts dark; the UpdateFade call below sets it to the current phase.
            fx.light.intensity = 0f;
            fx.light.range = LightRange.Value;
            fx.light.shadows = LightShadows.None;

            // Run once here so a client that joins after the fade has passed shows the right
            // values from the first tick.
            UpdateFade(ship, fx);

            // May only begin a clip load; LoadClip then starts audio on every ship in effects.
            StartAudio(ship, fx);

            var matchedList = new List<string>();
            foreach (var kv in matched) matchedList.Add(kv.Key + " x" + kv.Value);
            Log.LogInfo($"Flight started on {ship.name}: {fx.materials.Count} materials ("
                + (matchedList.Count > 0 ? string.Join(", ", matchedList.ToArray()) : "no matching properties")
                + ").");
            return fx;
        }

        static void CaptureColor(SavedMaterial entry, string prop, Color target, Dictionary<string, int> matched)
        {
            // Absent properties are skipped, so only what a material has is saved and restored.
            if (!entry.mat.HasProperty(prop)) return;
            entry.colors[prop] = entry.mat.GetColor(prop);
            entry.colorTargets[prop] = target;
            Count(matched, prop);
        }

        static void Count(Dictionary<string, int> counts, string key)
        {
            int n;
            // A missing key leaves n at 0, so the first count stores 1.
            counts.TryGetValue(key, out n);
            counts[key] = n + 1;
        }

        static void RemoveEffects(ShipEffects fx)
        {
            // Writes back the saved originals even mid-fade, and clears the keyword only where it
            // was off before.
            for (int i = 0; i < fx.materials.Count; i++)
            {
                SavedMaterial entry = fx.materials[i];
                if (entry.mat == null) continue;
                foreach (var kv in entry.colors) entry.mat.SetColor(kv.Key, kv.Value);
                foreach (var kv in entry.floats) entry.mat.SetFloat(kv.Key, kv.Value);
                if (!entry.emissionWasOn) entry.mat.DisableKeyword("_EMISSION");
            }
            fx.materials.Clear();

            if (fx.lightObj != null)
            {
                UnityEngine.Object.Destroy(fx.lightObj);
                fx.lightObj = null;
                fx.light = null;
            }

            DestroyShield(fx);
            if (fx.demisterObj != null) { Destroy(fx.demisterObj); fx.demisterObj = null; fx.mistField = null; }

            StopAudio(fx);
        }

        static void PruneUnloadedShips()
        {
            // Nothing tracked: returns before allocating.
            if (effects.Count == 0 && gravityOff.Count == 0) return;

            List<Ship> stale = null;
            foreach (var kv in effects)
            {
                // A destroyed ship compares equal to null under Unity's equality while the key
                // still holds the same reference, so the lookup by it below still finds the entry.
                if (kv.Key == null)
                {
                    if (stale == null) stale = new List<Ship>();
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    // Audio is stopped here since a non-positional source is not parented to the
                    // ship and would outlive it; the light and demister were children and went
                    // with it.
                    StopAudio(effects[stale[i]]);
                    effects.Remove(stale[i]);
                }
            }
            gravityOff.RemoveWhere(s => s == null);
            ourShields.RemoveWhere(s => s == null);
        }

        // --- Audio --------------------------------------------------------

        static readonly string[] DefaultAudioNames = new string[]
        {
            "earendil.ogg", "earendil.wav", "earendil.mp3"
        };

        static string ResolveAudioPath()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string configured = AudioFile.Value;

            if (!string.IsNullOrEmpty(configured))
            {
                // Relative names resolve against the plugin's folder. A configured file that does
                // not exist ends the search; the default names are not tried.
                string path = Path.IsPathRooted(configured) ? configured : Path.Combine(dir, configured);
                if (File.Exists(path)) return path;
                Log.LogWarning($"Configured audio file not found: {path}");
                return null;
            }

            // Default search: the BepInEx/EarendilShip folder first, then the plugin folder, and
            // within each .ogg, then .wav, then .mp3.
            string[] dirs = new string[] { Path.Combine(Paths.BepInExRootPath, "EarendilShip"), dir };
            for (int d = 0; d < dirs.Length; d++)
            {
                for (int i = 0; i < DefaultAudioNames.Length; i++)
                {
                    string candidate = Path.Combine(dirs[d], DefaultAudioNames[i]);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        static AudioType AudioTypeFor(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav") return AudioType.WAV;
            if (ext == ".mp3") return AudioType.MPEG;
            // Any other extension, or none, is requested as Ogg Vorbis.
            return AudioType.OGGVORBIS;
        }

        IEnumerator LoadClip(string path)
        {
            clipLoading = true;
            // Backslashes become forward slashes to form a file URI.
            string uri = "file:///" + path.Replace("\\", "/");
            using UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioTypeFor(path));
            yield return req.SendWebRequest();

            // Cleared before the result check so a failed load lets the next StartAudio try again,
            // with clip still null.
            clipLoading = false;
            if (req.result != UnityWebRequest.Result.Success)
            {
                Log.LogError($"Failed to load audio from {path}: {req.error}");
                yield break;
            }

            clip = DownloadHandlerAudioClip.GetContent(req);
            Log.LogInfo($"Loaded audio: {Path.GetFileName(path)}");

            // Ships that began flying during the load returned early from StartAudio and start
            // now; one that already has a source is skipped there.
            foreach (KeyValuePair<Ship, ShipEffects> kv in effects)
            {
                if (kv.Key != null) StartAudio(kv.Key, kv.Value);
            }
        }

        static void StartAudio(Ship ship, ShipEffects fx)
        {
            // One source per ship: a ship that has one is left alone, and with audio disabled
            // nothing is created.
            if (!PlayAudio.Value || fx.audio != null) return;

            if (clip == null)
            {
                // instance is null before Awake, and then no load is started.
                if (!clipLoading && instance != null)
                {
                    string path = ResolveAudioPath();
                    if (path == null)
                    {
                        Log.LogInfo("No audio file found. Put earendil.ogg in BepInEx/EarendilShip, "
                            + "or set 'Audio file' in the config.");
                        return;
                    }
                    instance.StartCoroutine(instance.LoadClip(path));
                }
                return;
            }

            // Offset into the clip so every client hears the same moment. Example: looping, a 180
            // s clip and 400 s since start give 40 s; without looping, anything past 180 s plays
            // nothing.
            float startAt = 0f;
            var nv = GetNetView(ship);
            if (nv != null && ZNet.instance != null)
            {
                long startMs = nv.GetZDO().GetLong(KeyStartMs, 0);
                double elapsed = ZNet.instance.GetTimeSeconds() - (startMs / 1000.0);
                if (startMs > 0 && elapsed > 0)
                {
                    if (LoopAudio.Value) startAt = (float)(elapsed % clip.length);
                    else if (elapsed < clip.length) startAt = (float)elapsed;
                    else return;
                }
            }

            var go = new GameObject("EarendilAudio");
            bool spatial = AudioFromShip.Value;
            // A non-positional source stays at the scene root, so only StopAudio or
            // PruneUnloadedShips removes it.
            if (spatial) go.transform.SetParent(ship.transform, false);

            fx.audio = go.AddComponent<AudioSource>();
            fx.audio.clip = clip;
            // Volume starts at the current fade phase rather than at 0.
            fx.audio.volume = Volume.Value * Ease(FadeProgress(ship, MusicFadeSeconds.Value));
            fx.audio.loop = LoopAudio.Value;
            fx.audio.spatialBlend = spatial ? 1f : 0f;
            fx.audio.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff, a positional source is at full volume within 8 m and silent at
            // 160 m.
            fx.audio.minDistance = 8f;
            fx.audio.maxDistance = 160f;
            fx.audio.time = startAt;

            fx.audio.mute = nv != null && nv.GetZDO().GetBool(KeyMuted, false);
            fx.audio.Play();
        }

        static void StopAudio(ShipEffects fx)
        {
            if (fx.audio == null) return;
            fx.audio.Stop();
            // The whole object is destroyed, not just the component, since it was created for this
            // source alone.
            UnityEngine.Object.Destroy(fx.audio.gameObject);
            fx.audio = null;
        }

        // --- Performance logging -----------------------------------------

        static long PerfBegin()
        {
            // 0 marks an untimed call, and PerfEnd ignores it, so a call begun while logging was
            // off is never counted.
            return perfEnabled ? Stopwatch.GetTimestamp() : 0L;
        }

        static void PerfEnd(PerfCounter counter, long start)
        {
            if (start == 0L) return;
            long elapsed = Stopwatch.GetTimestamp() - start;
            counter.ticks += elapsed;
            counter.calls++;
            // worst keeps the longest single call in ticks; the report converts it to
            // milliseconds.
            if (elapsed > counter.worst) counter.worst = elapsed;
        }

        static void ResetPerfWindow()
        {
            // Counters, heap size and gen0 count all restart together, so every figure in a report
            // covers the same window.
            perfWindowStart = Time.realtimeSinceStartup;
            perfHeapStart = GC.GetTotalMemory(false);
            perfGen0Start = GC.CollectionCount(0);
            PerfCounter[] all = new PerfCounter[]
                { perfShipTick, perfSail, perfControls, perfCarry, perfUpdate };
            for (int i = 0; i < all.Length; i++) { all[i].ticks = 0L; all[i].calls = 0L; all[i].worst = 0L; }
        }

        static void ReportPerformance()
        {
            float elapsed = Time.realtimeSinceStartup - perfWindowStart;
            if (elapsed <= 0f) return;

            // Converts Stopwatch ticks to milliseconds. Example: at 10,000,000 ticks per second a
            // tick is 0.0001 ms, and 500,000 ticks over a 10 s window is 50 ms, that is 5 ms/s.
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            PerfCounter[] all = new PerfCounter[]
                { perfShipTick, perfSail, perfControls, perfCarry, perfUpdate };

            double total = 0.0;
            var lines = new List<string>();
            for (int i = 0; i < all.Length; i++)
            {
                PerfCounter c = all[i];
                double cost = c.ticks * msPerTick / elapsed;
                total += cost;
                // Average in microseconds per call; 0 when a hook never ran in this window.
                double avg = c.calls > 0 ? (c.ticks * msPerTick * 1000.0 / c.calls) : 0.0;
                lines.Add(string.Format("{0}: {1:F0}/s, {2:F3} ms/s, avg {3:F1} us, worst {4:F2} ms",
                    c.name, c.calls / elapsed, cost, avg, c.worst * msPerTick));
            }

            int materials = 0;
            int audioSources = 0;
            foreach (KeyValuePair<Ship, ShipEffects> kv in effects)
            {
                materials += kv.Value.materials.Count;
                if (kv.Value.audio != null) audioSources++;
            }

            long heap = GC.GetTotalMemory(false);
            // The PCM estimate is samples × channels × 4 bytes, one 32-bit float per sample.
            string clipState;
            if (clip == null) clipState = "not loaded";
            else clipState = string.Format("{0:F1} MB runtime, {1:F1} MB PCM estimate",
                Profiler.GetRuntimeMemorySizeLong(clip) / (1024.0 * 1024.0),
                clip.samples * (long)clip.channels * 4L / (1024.0 * 1024.0));

            // Milliseconds of CPU per second divided by 10 is percent of one core: 5 ms/s is 0.5%.
            Log.LogInfo(string.Format("[perf] window {0:F1}s | mod CPU {1:F3} ms/s ({2:F3}% of one core) | {3}",
                elapsed, total, total / 10.0, string.Join(" | ", lines.ToArray())));
            Log.LogInfo(string.Format(
                "[perf] flying ships {0}, owned-flying {1}, instanced materials {2}, audio sources {3} | "
                + "audio clip {4} | managed heap {5:F1} MB (delta {6:+0.0;-0.0} MB), gen0 GCs {7} | Unity allocated {8:F1} MB, mono used {9:F1} MB",
                effects.Count, gravityOff.Count, materials, audioSources, clipState,
                heap / (1024.0 * 1024.0), (heap - perfHeapStart) / (1024.0 * 1024.0),
                GC.CollectionCount(0) - perfGen0Start,
                Profiler.GetTotalAllocatedMemoryLong() / (1024.0 * 1024.0),
                Profiler.GetMonoUsedSizeLong() / (1024.0 * 1024.0)));

            // Each report starts a fresh window, so no figure spans two reports.
            ResetPerfWindow();
        }

        static void Message(string text)
        {
            // Logged on every call; the centre HUD message shows only when this client has a local
            // player.
            Log.LogInfo(text);
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }
        }
    }

}
