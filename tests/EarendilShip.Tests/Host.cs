using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EarendilShip;
using HarmonyLib;
using UnityEngine;
using Xunit.Abstractions;
using Xunit.Sdk;

// The plug-in and the engine hold static state and Harmony patches once per process, so the
// tests run one at a time, in the order of their names (see Jobs).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EarendilShip.Tests
{
    public sealed class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    // Plays the host's part, as the start does: a game folder, the loader creating the plug-in
    // (after the previous run's patches are gone, as a new process would have them), the
    // world from the game's factory, then frames with keys held.
    public sealed class Host : IDisposable
    {
        static readonly string Home = Directory.GetCurrentDirectory();
        public readonly string Dir;
        public readonly StringWriter Log = new StringWriter();
        public readonly EarendilPlugin Plugin;
        public readonly Ship Ship;

        public Host(string dir = null)
        {
            EngineLoop.Reset();
            new Harmony(EarendilPlugin.GUID).UnpatchAll(EarendilPlugin.GUID);
            Dir = dir ?? Directory.CreateTempSubdirectory("earendil").FullName;
            Directory.SetCurrentDirectory(Dir);
            Console.SetOut(Log);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<EarendilPlugin>();
            Ship = GameFactory.BuildWorld();
        }

        public ZDO Zdo => Ship.GetComponent<ZNetView>().GetZDO();
        public Rigidbody Body => Ship.GetComponent<Rigidbody>();
        public bool Flying => Zdo.GetBool("earendil_active", false);
        public static Player Player => Player.m_localPlayer;

        public void Run(int frames, params KeyCode[] keys)
        {
            Input.SetKeys(keys);
            for (int i = 0; i < frames; i++) EngineLoop.Frame();
            Input.SetKeys();
        }

        // Changes a setting while running, as a settings manager would.
        public void Set<T>(string section, string key, T value) =>
            Plugin.Config.Bind(section, key, value, "").Value = value;

        public int Count(string text) => Log.ToString().Split('\n').Count(l => l.Contains(text));

        public static T Find<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name);

        // Two seconds of silence as PCM WAV: 8 kHz, mono, 16-bit.
        public static void WriteWav(string path)
        {
            int data = 8000 * 2 * 2;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000);
            w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(data);
            w.Write(new byte[data]);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Home);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        }
    }
}
