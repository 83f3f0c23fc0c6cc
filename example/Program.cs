// The start: a console host playing the loader's, the engine's and the game's part. It creates
// the plug-in as the loader does, builds the world with the local player at the helm, then
// reads lines "KEYS [FRAMES]" (KEYS: key names joined by '+', or '-' for none; FRAMES: 1 if
// left out), runs that many engine frames with those keys held and prints the world's state.
using System;
using System.Globalization;
using System.Linq;
using EarendilShip;
using UnityEngine;

static class Program
{
    static void Main()
    {
        new GameObject("BepInEx_Manager").AddComponent<EarendilPlugin>();
        Ship ship = GameFactory.BuildWorld();
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            int frames = 1;
            KeyCode[] keys = parts[0] == "-" ? new KeyCode[0] : parts[0].Split('+').Select(ParseKey).ToArray();
            string bad = keys.Contains(KeyCode.None) ? "unknown key name in '" + parts[0] + "'"
                : parts.Length > 2 || (parts.Length == 2 && (!int.TryParse(parts[1], out frames) || frames < 1))
                ? "FRAMES must be one whole number above 0" : null;
            if (bad != null)
            {
                Console.WriteLine("Skipped '" + line + "': " + bad);
                continue;
            }
            Input.SetKeys(keys);
            for (int i = 0; i < frames; i++) EngineLoop.Frame();
            Input.SetKeys();
            Console.WriteLine(Status(ship));
        }
    }

    static KeyCode ParseKey(string name) =>
        Enum.TryParse(name, out KeyCode k) && !char.IsDigit(name[0]) && k != KeyCode.None ? k : KeyCode.None;

    static string Status(Ship ship)
    {
        if (ship == null) return "the ship is gone";
        Rigidbody body = ship.GetComponent<Rigidbody>();
        Player player = Player.m_localPlayer;
        string place = player.GetControlledShip() != null ? "helm" : !player.IsOnGround() ? "air"
            : player.GetStandingOnShip() != null ? "deck" : "ground";
        // The sail drives along the mast's back; its heading is given against the bow.
        Vector3 drive = Quaternion.Inverse(ship.transform.rotation) * -ship.m_mastObject.transform.forward;
        float mast = (float)(Math.Atan2(drive.x, drive.z) * Mathf.Rad2Deg);
        Light light = ship.GetComponentsInChildren<Light>(false).FirstOrDefault(l => l.name == "EarendilLight");
        AudioSource audio = UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(a => a.name == "EarendilAudio");
        ShieldGenerator shield = ship.GetComponentsInChildren<ShieldGenerator>(false).FirstOrDefault();
        ParticleSystemForceField mist = ship.GetComponentsInChildren<ParticleSystemForceField>(false).FirstOrDefault();
        return string.Format(CultureInfo.InvariantCulture,
            "pos {0} vel {1} speed {2} sail {3:F2} mast {4:F0} flying {5} gravity {6} player {7} light {8:F2} "
            + "audio {9} shield {10} mist {11}",
            ship.transform.position, body.linearVelocity, ship.GetSpeedSetting(), ship.m_sailSize, mast,
            ship.GetComponent<ZNetView>().GetZDO().GetBool("earendil_active", false) ? "yes" : "no",
            body.useGravity ? "on" : "off", place, light != null ? light.intensity : 0f,
            audio == null ? "none" : string.Format(CultureInfo.InvariantCulture, "{0} {1:F1}s vol {2:F2}{3}",
                audio.clip.name, audio.time, audio.volume, audio.mute ? " muted" : ""),
            shield != null ? shield.m_shownRadius.ToString("F1", CultureInfo.InvariantCulture) : "none",
            mist != null ? mist.endRange.ToString("F0", CultureInfo.InvariantCulture) : "none");
    }
}
