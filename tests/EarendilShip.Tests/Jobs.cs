/*
 * Tests for the ship plug-in that start it inside a disposable Host and drive it step by step with
 * held keys, then check the ship's rigidbody, its synced ZDO values, the scene objects it adds and
 * counts of lines in the captured log. The tests treat 50 steps as one second of game time: 50
 * steps of Slow reach 25/6 m/s, and 50 steps reach 1 s of the light fade. Host(dir) reuses an
 * earlier host's folder, so a second load reads the config the first one wrote. h.Set changes a
 * setting while the plug-in is running, and each test checks that the change takes effect without
 * a reload.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace EarendilShip.Tests
{
    // One test a job, through the plug-in as the host runs it, then the rules they rest on. The
    // order matters where the plug-in keeps state for the whole process: the clip is loaded once,
    // and a shield prefab found missing stays missing.
    [TestCaseOrderer("EarendilShip.Tests.ByName", "EarendilShip.Tests")]
    public class Jobs
    {
        /// <summary>
        /// The default toggle key. Job12 rebinds it and shows the old key stops working at once.
        /// </summary>
        const KeyCode J = KeyCode.J;

        /// <summary>
        /// Speed over the ground only. Leaving out y keeps a climb or descent from changing the
        /// figure when thrust is checked.
        /// </summary>
        static float Speed(Host h) => new Vector3(h.Body.linearVelocity.x, 0f, h.Body.linearVelocity.z).magnitude;

        /// <summary>
        /// Adds up the absolute differences of the four channels. It is used for colours the
        /// plug-in works out by scaling or blending, where exact equality could fail on float
        /// rounding. Values that are only put back are compared exactly.
        /// </summary>
        static void Near(Color expected, Color actual) =>
            Assert.True(Math.Abs(expected.r - actual.r) + Math.Abs(expected.g - actual.g) + Math.Abs(expected.b - actual.b)
                + Math.Abs(expected.a - actual.a) < 1e-4f, expected + " != " + actual);

        // The heading the sail drives along, in degrees from the bow.
        static float MastHeading(Ship ship)
        {
            // Turns the mast's reversed forward into ship space, so the hull's own yaw and tilt
            // drop out. Atan2(x, z) then gives 0 for straight ahead and positive angles to
            // starboard. For example, d = (1, 0, 0) gives 90.
            Vector3 d = Quaternion.Inverse(ship.transform.rotation) * -ship.m_mastObject.transform.forward;
            return (float)(Math.Atan2(d.x, d.z) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// The plug-in's own audio folder under the host directory. Job08 shows it is searched
        /// before the folder beside the assembly.
        /// </summary>
        static string Wav(Host h) => Path.Combine(h.Dir, "BepInEx", "EarendilShip", "earendil.wav");

        [Fact]
        public void Job01_LoadAppliesSixPatchesWritesEverySettingAndReadsEdits()
        {
            string dir, cfg;
            using (var h = new Host())
            {
                dir = h.Dir;
                cfg = Path.Combine(dir, "BepInEx", "config", "fenlevia.earendilship.cfg");
                // Each of the six patches writes one "Patched" line when it loads.
                Assert.Equal(6, h.Count("] Patched "));
                // A setting line is any line that is not a comment and contains " = ". There
                // should be 31 of them, so every entry is written out with its default.
                string[] settings = File.ReadAllLines(cfg).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
                Assert.Equal(31, settings.Length);
                Assert.Contains("Mute music = J + LeftShift", settings);
            }
            // The file is edited between the two hosts. The second host must read 10 instead of
            // the written default of 25.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Flight speed = 25", "Flight speed = 10"));
            using (var h = new Host(dir))
            {
                // Toggle, then two presses of W move Slow to Half to Full. 300 steps (6 s) are
                // enough to reach top speed, which the edited setting now caps at 10.
                h.Run(1, J);
                h.Run(1, KeyCode.W);
                h.Run(1, KeyCode.W);
                h.Run(300);
                Assert.Equal(Ship.Speed.Full, h.Ship.GetSpeedSetting());
                Assert.Equal(10f, Speed(h), 0.01);
            }
        }

        [Fact]
        public void Job02_ToggleAtHelmClaimsTheShipFlipsTheFlagAndStampsTheStart()
        {
            using var h = new Host();
            // Another peer owns the ship at first. Toggling must take ownership for the local UID
            // before the flag is set.
            h.Zdo.m_owner = 7;
            h.Run(1, J);
            Assert.True(h.Flying);
            Assert.Equal(ZNet.instance.GetUID(), h.Zdo.m_owner);
            // The start is network time in whole milliseconds. Job08b depends on it to join the
            // music part way through.
            Assert.Equal((long)(ZNet.instance.GetTimeSeconds() * 1000.0), h.Zdo.GetLong("earendil_start_ms", 0));
            // Each announcement is expected twice in the captured log.
            Assert.Equal(2, h.Count("Earendil rises."));
            h.Run(1, J);
            Assert.False(h.Flying);
            Assert.Equal(2, h.Count("The light fades."));
            // Away from the helm J does nothing.
            h.Run(1, KeyCode.E);
            h.Run(1, J);
            Assert.False(h.Flying);
        }

        [Fact]
        public void Job03_FlightFollowsSailRudderAscendAndLevelsTheHull()
        {
            using var h = new Host();
            // The hull starts tilted so the check below can show that flight levels it.
            h.Ship.transform.rotation = Quaternion.Euler(20f, 0f, 10f);
            h.Run(1, J);
            h.Run(50);
            Assert.False(h.Body.useGravity);
            // Slow towards 7.5 m/s at 25/6 m/s per second.
            Assert.Equal(25f / 6f, Speed(h), 0.01);
            // 150 steps is 3 s, well past the 1.8 s that 25/6 m/s per second needs to reach Slow's
            // 7.5, so the speed has stopped at that cap.
            h.Run(100);
            Assert.Equal(7.5f, Speed(h), 0.01);
            // Half is 15 m/s: 7.5 more takes 1.8 s, inside the 4 s of 200 steps. Full's 25 needs
            // 10 more, which takes 2.4 s.
            h.Run(1, KeyCode.W);
            h.Run(200);
            Assert.Equal(15f, Speed(h), 0.01);
            h.Run(1, KeyCode.W);
            h.Run(200);
            Assert.Equal(25f, Speed(h), 0.01);
            // Four presses of S go Full, Half, Slow, Stop, Back. Going from 25 to -7.5 m/s takes
            // 7.8 s at this rate, so 500 steps (10 s) are enough.
            for (int i = 0; i < 4; i++) h.Run(1, KeyCode.S);
            h.Run(500);
            Assert.Equal(Ship.Speed.Back, h.Ship.GetSpeedSetting());
            // Back drives astern, so the velocity along the bow is checked rather than speed.
            Assert.Equal(-7.5f, Vector3.Dot(h.Body.linearVelocity, h.Ship.transform.forward), 0.01);
            Assert.True(Quaternion.Angle(h.Ship.transform.rotation, Quaternion.Euler(0f, h.Ship.transform.eulerAngles.y, 0f)) < 0.1f);

            float y = h.Ship.transform.position.y;
            // Space climbs 6 m in 50 steps, so 6 m/s. With Control held as well it still climbs,
            // and Control alone descends at the same rate.
            h.Run(50, KeyCode.Space);
            Assert.Equal(y + 6f, h.Ship.transform.position.y, 0.01);
            h.Run(50, KeyCode.Space, KeyCode.LeftControl);
            Assert.Equal(y + 12f, h.Ship.transform.position.y, 0.01);
            h.Run(50, KeyCode.LeftControl);
            Assert.Equal(y + 6f, h.Ship.transform.position.y, 0.01);

            float yaw = h.Ship.transform.eulerAngles.y;
            // 50 steps of D turn the hull 45 degrees, so 45 degrees a second. The idle step after
            // it comes before the measurement.
            h.Run(50, KeyCode.D);
            h.Run(1);
            Assert.Equal(45f, Quaternion.Angle(Quaternion.Euler(0f, yaw, 0f), h.Ship.transform.rotation), 0.1);

            // Gravity comes back one step after the toggle.
            h.Run(1, J);
            h.Run(1);
            Assert.True(h.Body.useGravity);
        }

        [Fact]
        public void Job03b_OnlyTheOwnerMovesTheBodyAndZeroAccelerationIsInstant()
        {
            using var h = new Host();
            // Leaving the helm makes sure the local player is not steering.
            h.Run(1, KeyCode.E);
            // Another peer owns the ship and set it flying.
            h.Zdo.m_owner = 99;
            h.Zdo.Set("earendil_active", true);
            h.Run(50);
            Assert.Equal(Vector3.zero, h.Body.linearVelocity);
            Assert.True(h.Body.useGravity);
            Assert.Equal(1.2f, Host.Find<Light>("EarendilLight").intensity);
            // Once the ship is owned locally, an acceleration time of zero gives Slow's full 7.5
            // m/s in a single step, with no ramp.
            h.Zdo.m_owner = ZNet.instance.GetUID();
            h.Set("2. Flight", "Acceleration seconds", 0f);
            h.Run(1);
            Assert.Equal(7.5f, Speed(h), 0.01);
        }

        [Fact]
        public void Job04_WhileFlyingTheSailIsFullAndTheMastTurnsAheadAtNinetyDegreesASecond()
        {
            using var h = new Host();
            // The game's sail: furled at Slow, mast turned into the wind (120 degrees).
            h.Run(100);
            Assert.Equal(0f, h.Ship.m_sailSize);
            Assert.Equal(120f, MastHeading(h.Ship), 0.5);
            h.Run(1, J);
            // 10 steps is 0.2 s, and 0.2 s at 90 degrees a second is 18 degrees. The remaining 102
            // degrees take about 1.1 s, well inside the next 200 steps.
            h.Run(10);
            Assert.Equal(120f - 18f, MastHeading(h.Ship), 0.5);
            h.Run(200);
            Assert.Equal(1f, h.Ship.m_sailSize);
            Assert.Equal(0f, MastHeading(h.Ship), 0.5);
            // The setting is put back after sizing, so thrust stays Slow's.
            Assert.Equal(Ship.Speed.Slow, h.Ship.GetSpeedSetting());
            Assert.Equal(7.5f, Speed(h), 0.01);
        }

        [Fact]
        public void Job05_JumpAndCrouchKeepTheHelmOfAFlyingShipAndPassengersJumpIfAllowed()
        {
            using var h = new Host();
            // Not flying, jump lets go of the helm, as in the game.
            h.Run(2, KeyCode.Space);
            Assert.Null(Host.Player.GetControlledShip());
            h.Run(60);
            h.Run(1, KeyCode.E);
            h.Run(1, J);
            // While the ship flies, jump and crouch no longer release the helm.
            h.Run(5, KeyCode.Space);
            h.Run(5, KeyCode.LeftControl);
            Assert.Same(h.Ship, Host.Player.GetControlledShip());
            // A passenger who has left the helm can jump off the deck. With the setting off, the
            // same jump keeps them standing on the ship.
            h.Run(1, KeyCode.E);
            h.Run(2, KeyCode.Space);
            Assert.False(Host.Player.IsOnGround());
            h.Run(60);
            h.Set("2. Flight", "Passengers may jump", false);
            h.Run(2, KeyCode.Space);
            Assert.Same(h.Ship, Host.Player.GetStandingOnShip());
        }

        [Fact]
        public void Job06_APassengerJumpingFromAFlyingDeckIsCarriedAndLandsOnIt()
        {
            using var h = new Host();
            h.Run(1, J);
            // Full speed and a 12 m climb (100 steps at 6 m/s), then 6 s for the speed to settle.
            // This makes the jump below happen on a fast, high deck.
            h.Run(1, KeyCode.W);
            h.Run(1, KeyCode.W);
            h.Run(100, KeyCode.Space);
            h.Run(300);
            h.Run(1, KeyCode.E);
            // The spot is recorded in ship space. Landing within 0.6 m of it means the jumper
            // moved with the deck instead of being left behind.
            Vector3 spot = h.Ship.transform.InverseTransformPoint(Host.Player.transform.position);
            h.Run(2, KeyCode.Space);
            Assert.False(Host.Player.IsOnGround());
            h.Run(60);
            Assert.Same(h.Ship, Host.Player.GetStandingOnShip());
            Assert.True(Vector3.Distance(spot, h.Ship.transform.InverseTransformPoint(Host.Player.transform.position)) < 0.6f);
        }

        [Fact]
        public void Job07_GlowAndLightFadeInFromTheStartAndArePutBackOnLanding()
        {
            using var h = new Host();
            // A second ship checks that the glow changes only the flying ship's instanced
            // materials, not the shared asset.
            Ship other = GameFactory.CreateShip(new Vector3(30f, 0f, 0f));
            h.Set("3. Light", "Shine", 0.5f);
            Renderer hull = h.Ship.GetComponentsInChildren<Renderer>(true)[0];
            // The shared material is read before flight, so tint, spec and glow keep the asset's
            // own values for the restore checks.
            Material asset = hull.sharedMaterials[0];
            Color tint = asset.GetColor("_Color"), spec = asset.GetColor("_SpecColor"), glow = asset.GetColor("_EmissionColor");
            h.Run(1, J);
            // 1 s into the 2.5 s fade: 0.4, eased to 0.352.
            h.Run(50);
            Light light = Host.Find<Light>("EarendilLight");
            Assert.Equal(1.2f * 0.352f, light.intensity, 0.005);
            Assert.Equal(40f, light.range);
            // Another 150 steps put the fade 4 s in, past its 2.5 s length, so the full values
            // hold.
            h.Run(100);
            Material m = hull.materials[0];
            Near(Color.white, m.GetColor("_Color"));
            Near(Color.white * 0.7f, m.GetColor("_EmissionColor"));
            // Shine 0.5 moves spec halfway to white and sets glossiness to 0.5.
            Near(Color.Lerp(spec, Color.white, 0.5f), m.GetColor("_SpecColor"));
            Assert.Equal(0.5f, m.GetFloat("_Glossiness"));
            Assert.Contains("_EMISSION", m.keywords);
            Assert.Equal(1.2f, light.intensity);
            Assert.Equal(tint, other.GetComponentsInChildren<Renderer>(true)[0].materials[0].GetColor("_Color"));
            // One step after landing, every material value equals the asset's again and the light
            // is gone.
            h.Run(1, J);
            h.Run(1);
            Assert.Equal(tint, m.GetColor("_Color"));
            Assert.Equal(glow, m.GetColor("_EmissionColor"));
            Assert.Equal(spec, m.GetColor("_SpecColor"));
            Assert.Equal(asset.GetFloat("_Glossiness"), m.GetFloat("_Glossiness"));
            Assert.Null(Host.Find<Light>("EarendilLight"));
        }

        [Fact]
        public void Job08_MusicIsSearchedForLoadedOncePlayedFromTheShipAndStoppedOnLanding()
        {
            using var h = new Host();
            string own = Path.GetDirectoryName(Wav(h));
            // This file sits beside the plug-in assembly, outside the host folder, so the finally
            // block deletes it and it cannot reach later tests.
            string beside = Path.Combine(Path.GetDirectoryName(typeof(EarendilPlugin).Assembly.Location), "earendil.wav");
            // One short flight: toggle on, three steps so the audio code runs, toggle off, one
            // step.
            void Flight() { h.Run(1, J); h.Run(3); h.Run(1, J); h.Run(1); }
            try
            {
                Flight();
                Assert.Equal(1, h.Count("No audio file found."));
                // BepInEx/EarendilShip comes before the plug-in's folder.
                Host.WriteWav(beside);
                Directory.CreateDirectory(own);
                File.WriteAllText(Path.Combine(own, "earendil.mp3"), "not audio");
                Flight();
                Assert.Equal(1, h.Count("Failed to load audio from " + Path.Combine(own, "earendil.mp3")));
                // A configured file is used alone.
                Host.WriteWav(Wav(h));
                h.Set("4. Audio", "Audio file", "nowhere.ogg");
                Flight();
                Assert.Equal(1, h.Count("Configured audio file not found"));
                Assert.Equal(0, h.Count("Loaded audio"));
                // .wav comes before .mp3.
                h.Set("4. Audio", "Audio file", "");
                h.Run(1, J);
                h.Run(3);
                Assert.Equal(1, h.Count("Loaded audio: earendil.wav"));
                AudioSource source = Host.Find<AudioSource>("EarendilAudio");
                // A looping, fully 3D source parented to the ship. It starts almost silent and
                // reaches 0.4 volume within 3 s.
                Assert.True(source.isPlaying && source.loop && source.spatialBlend == 1f);
                Assert.True(source.transform.IsChildOf(h.Ship.transform));
                Assert.True(source.volume < 0.01f);
                h.Run(150);
                Assert.Equal(0.4f, source.volume, 0.001);
                // Landing stops the source and removes its object.
                h.Run(1, J);
                h.Run(1);
                Assert.False(source.isPlaying);
                Assert.Null(Host.Find<AudioSource>("EarendilAudio"));
                // A later flight does not load the file again, so the "Loaded audio" count stays
                // at 1.
                Flight();
                Assert.Equal(1, h.Count("Loaded audio"));
            }
            finally
            {
                File.Delete(beside);
            }
        }

        [Fact]
        public void Job08b_MusicJoinsPartWayByTheStoredStart()
        {
            using var h = new Host();
            // The first flight loads the clip, so the joins below only place the playback.
            Host.WriteWav(Wav(h));
            h.Run(1, J);
            h.Run(3);
            h.Run(1, J);
            h.Run(1);
            // Clears the flag and steps once, then back-dates the stored start and raises the flag
            // again. The plug-in then starts the music as a fresh arrival that is secondsAgo late.
            void Join(double secondsAgo)
            {
                h.Zdo.Set("earendil_active", false);
                h.Run(1);
                h.Zdo.Set("earendil_start_ms", (long)((ZNet.instance.GetTimeSeconds() - secondsAgo) * 1000.0));
                h.Zdo.Set("earendil_active", true);
                h.Run(1);
            }
            // A 2 s loop joined 5 s in plays from 1 s; without looping it is over.
            Join(5.0);
            Assert.Equal(1f, Host.Find<AudioSource>("EarendilAudio").time, 0.05);
            h.Set("4. Audio", "Loop", false);
            Join(5.0);
            // Without looping, 5 s is past the 2 s clip, so no source is made. At 1.5 s the clip
            // is still running and plays from 1.5.
            Assert.Null(Host.Find<AudioSource>("EarendilAudio"));
            Join(1.5);
            Assert.Equal(1.5f, Host.Find<AudioSource>("EarendilAudio").time, 0.05);
        }

        [Fact]
        public void Job09_ShiftJMutesTheMusicEverywhereAndBack()
        {
            using var h = new Host();
            Host.WriteWav(Wav(h));
            h.Run(1, J);
            h.Run(3);
            AudioSource source = Host.Find<AudioSource>("EarendilAudio");
            // Shift+J sets a synced mute flag in the ZDO, and the playing source follows it.
            h.Run(1, KeyCode.LeftShift, J);
            h.Run(1);
            Assert.True(h.Zdo.GetBool("earendil_muted", false));
            Assert.True(source.mute);
            Assert.Equal(2, h.Count("The music is silenced."));
            h.Run(1, KeyCode.LeftShift, J);
            h.Run(1);
            Assert.False(source.mute);
            Assert.Equal(2, h.Count("The music returns."));
        }

        [Fact]
        public void Job10_AltJRaisesAStrippedFittedDomeThatFollowsTheShip()
        {
            using var h = new Host();
            // A generator prefab without a dome is put first in the list. It is logged as
            // incomplete and skipped, so shield_generator is used.
            GameObject broken = GameFactory.ShieldGeneratorPrefab("broken_generator");
            broken.GetComponent<ShieldGenerator>().m_shieldDome = null;
            ZNetScene.instance.m_prefabs.Insert(0, broken);
            ZNetView view = h.Ship.GetComponent<ZNetView>();
            h.Run(1, J);
            h.Run(1, KeyCode.LeftAlt, J);
            h.Run(1);
            Assert.Equal(1, h.Count("Shield generator prefabs: broken_generator (incomplete), shield_generator."));
            Assert.Equal(1, h.Count("Shield generator prefab: shield_generator."));
            ShieldGenerator shield = h.Ship.GetComponentsInChildren<ShieldGenerator>(false).Single();
            // The dome carries no networking, building or wear components, and its collider is
            // off.
            Assert.Null(shield.GetComponent<ZNetView>());
            Assert.Null(shield.GetComponent<Piece>());
            Assert.Null(shield.GetComponent<WearNTear>());
            Assert.False(shield.GetComponent<BoxCollider>().enabled);
            // Stripped before it woke, its RPCs went to the ship's view.
            Assert.Equal(4, view.m_functions.Count);
            // Half the 20 m hull plus the 4 m margin.
            Assert.Equal(14f, shield.m_shownRadius);
            // Only the dome renderer stays visible. Lights and sounds are switched off.
            Assert.Equal(new[] { "Dome" }, shield.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).Select(r => r.name));
            Assert.All(shield.GetComponentsInChildren<Light>(true), l => Assert.False(l.enabled));
            Assert.All(shield.GetComponentsInChildren<AudioSource>(true), a => Assert.False(a.enabled));

            // Index 1 is the real shield_generator, because the broken one was put in front of it.
            // This copy stands apart from the ship.
            GameObject elsewhere = UnityEngine.Object.Instantiate(ZNetScene.instance.m_prefabs[1], null, false);
            elsewhere.GetComponent<ShieldGenerator>().m_defaultFuel = 10f;
            elsewhere.SetActive(true);
            h.Run(1);
            elsewhere.transform.position = new Vector3(50f, 0f, 0f);
            h.Run(1, KeyCode.W);
            h.Run(100);
            // The shown position follows the moving dome 2 m above the ship. The other generator's
            // shown position stays at zero.
            Assert.Equal(shield.transform.position, shield.m_shownPosition);
            Assert.Equal(h.Ship.transform.position.y + 2f, shield.m_shownPosition.y, 0.01);
            Assert.Equal(Vector3.zero, elsewhere.GetComponent<ShieldGenerator>().m_shownPosition);

            // Removing the dome also removes its RPC registrations from the ship's view.
            h.Run(1, KeyCode.LeftAlt, J);
            h.Run(1);
            Assert.Empty(view.m_functions);
            Assert.Empty(h.Ship.GetComponentsInChildren<ShieldGenerator>(true));
            // A configured radius replaces the size worked out from the hull.
            h.Set("6. Shield", "Shield radius", 20f);
            h.Run(1, KeyCode.LeftAlt, J);
            h.Run(1);
            Assert.Equal(20f, h.Ship.GetComponentsInChildren<ShieldGenerator>(false).Single().m_shownRadius);
            // Landing takes the dome away.
            h.Run(1, J);
            h.Run(2);
            Assert.Empty(h.Ship.GetComponentsInChildren<ShieldGenerator>(true));
        }

        [Fact]
        public void Job10b_AConfiguredShieldPrefabIsTakenAloneAndAMissingOneLeavesNoShield()
        {
            // Each pass uses a new host that is disposed at the end of the pass. The earlier
            // small_generator must be ignored when a name is configured.
            foreach (string wanted in new[] { "shield_generator", "nowhere" })
            {
                using var h = new Host();
                ZNetScene.instance.m_prefabs.Insert(0, GameFactory.ShieldGeneratorPrefab("small_generator"));
                h.Set("6. Shield", "Shield prefab", wanted);
                h.Run(1, J);
                h.Run(1, KeyCode.LeftAlt, J);
                h.Run(1);
                bool found = wanted != "nowhere";
                Assert.Equal(found ? 1 : 0, h.Count("Shield generator prefab: shield_generator."));
                Assert.Equal(found ? 0 : 1, h.Count("Configured shield prefab 'nowhere' was not found."));
                Assert.Equal(found ? 1 : 0, h.Ship.GetComponentsInChildren<ShieldGenerator>(false).Length);
            }
        }

        [Fact]
        public void Job11_MistClearingRidesTheShipFollowsItsRadiusAndToggles()
        {
            using var h = new Host();
            h.Run(1, J);
            h.Run(1);
            ParticleSystemForceField field = Host.Find<ParticleSystemForceField>("EarendilDemister");
            Assert.Equal(70f, field.endRange);
            Assert.Equal(ParticleSystemForceFieldShape.Sphere, field.shape);
            Assert.NotNull(field.GetComponent<Demister>());
            Assert.True(field.transform.IsChildOf(h.Ship.transform));
            // A new radius reaches the field on the next step, with no toggle needed.
            h.Set("7. Mist", "Mist clearing radius", 30f);
            h.Run(1);
            Assert.Equal(30f, field.endRange);
            // Ctrl+J removes and restores the field, with an announcement each way.
            h.Run(1, KeyCode.LeftControl, J);
            h.Run(1);
            Assert.Null(Host.Find<ParticleSystemForceField>("EarendilDemister"));
            Assert.Equal(2, h.Count("The mist returns."));
            h.Run(1, KeyCode.LeftControl, J);
            h.Run(1);
            Assert.NotNull(Host.Find<ParticleSystemForceField>("EarendilDemister"));
            Assert.Equal(2, h.Count("The mist draws back."));
        }

        [Fact]
        public void Job12_ShortcutsFireOnlyWithExactlyTheirModifiersAndRebindAtOnce()
        {
            using var h = new Host();
            // Right Shift is not the bound modifier, so it neither mutes nor toggles. With Left
            // Shift the press mutes but does not toggle.
            h.Run(1, KeyCode.RightShift, J);
            Assert.False(h.Flying);
            Assert.False(h.Zdo.GetBool("earendil_muted", false));
            h.Run(1, KeyCode.LeftShift, J);
            Assert.False(h.Flying);
            Assert.True(h.Zdo.GetBool("earendil_muted", false));
            // The new binding works on the very next step, and J stops working.
            h.Set("1. Keys", "Toggle", new KeyboardShortcut(KeyCode.K));
            h.Run(1, J);
            Assert.False(h.Flying);
            h.Run(1, KeyCode.K);
            Assert.True(h.Flying);
        }

        [Fact]
        public void Job13_PerformanceIsLoggedAtTheIntervalOnlyWhileEnabled()
        {
            using var h = new Host();
            h.Run(1, J);
            // The sleeps run longer than the 0.05 s interval, so every step after the first one
            // with logging closes a window. With logging off nothing is reported.
            Thread.Sleep(60);
            h.Run(1);
            Assert.Equal(0, h.Count("[perf]"));
            h.Set("5. Diagnostics", "Performance log interval", 0.05f);
            h.Set("5. Diagnostics", "Log performance", true);
            // The first frame with logging on starts the window; the two after it report.
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(60);
                h.Run(1);
            }
            Assert.Equal(2, h.Count("[perf] window"));
            Assert.Equal(2, h.Count("[perf] flying ships 1, owned-flying 1, instanced materials 2"));
            Assert.Contains("Ship tick postfix: ", h.Log.ToString());
            h.Set("5. Diagnostics", "Log performance", false);
            Thread.Sleep(60);
            h.Run(1);
            Assert.Equal(2, h.Count("[perf] window"));
        }

        [Fact]
        public void Job14_AnUnloadedShipLosesItsEffectsEntryFlatMusicAndGravityEntry()
        {
            using var h = new Host();
            Host.WriteWav(Wav(h));
            // Turned off, the source is not parented to the ship, so this tests cleanup that does
            // not depend on the ship's object tree.
            h.Set("4. Audio", "Play from ship", false);
            h.Run(1, J);
            h.Run(3);
            AudioSource flat = Host.Find<AudioSource>("EarendilAudio");
            Assert.Null(flat.transform.parent);
            Assert.True(flat.isPlaying);
            // After the ship is destroyed, the music stops and is removed within two steps. The
            // perf line then reports no ships, materials or sources.
            UnityEngine.Object.Destroy(h.Ship.gameObject);
            h.Run(2);
            Assert.False(flat.isPlaying);
            Assert.Null(Host.Find<AudioSource>("EarendilAudio"));
            h.Set("5. Diagnostics", "Performance log interval", 0.05f);
            h.Set("5. Diagnostics", "Log performance", true);
            h.Run(1);
            Thread.Sleep(60);
            h.Run(1);
            Assert.Equal(1, h.Count("[perf] flying ships 0, owned-flying 0, instanced materials 0, audio sources 0"));
        }
    }
}
