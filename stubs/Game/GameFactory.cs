// Stand-in for the game's world: one factory that builds the game's objects as the game would
// load them, for the start and the tests alike.
using UnityEngine;

public static class GameFactory
{
    // Material assets, shared by every ship until a renderer makes its own copy.
    static readonly Material Wood = Mat("ShipWood", new Color(0.45f, 0.3f, 0.2f), 0.2f);
    static readonly Material Sail = Mat("ShipSail", new Color(0.9f, 0.85f, 0.7f), 0.05f);

    static Material Mat(string name, Color color, float gloss)
    {
        Material m = new Material(name);
        m.SetColor("_Color", color);
        m.SetColor("_EmissionColor", new Color(0f, 0f, 0f));
        m.SetColor("_SpecColor", new Color(0.2f, 0.2f, 0.2f));
        m.SetFloat("_Glossiness", gloss);
        return m;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // This peer, the prefab list with a shield generator, a ship at sea with the oars out (Slow)
    // and the local player at its helm.
    public static Ship BuildWorld()
    {
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>().m_prefabs.Add(ShieldGeneratorPrefab("shield_generator"));
        Ship ship = CreateShip(Vector3.zero);
        ship.m_speed = Ship.Speed.Slow;
        Player player = CreatePlayer(ship.transform.TransformPoint(new Vector3(0f, 1f, -7f)));
        player.m_ship = ship;
        player.m_attached = true;
        return ship;
    }

    // A networked ship: a 6 x 2 x 20 m hull whose top is the deck, a trigger volume over it,
    // hull and sail renderers, a mast, a body and a view with its ZDO.
    public static Ship CreateShip(Vector3 position)
    {
        GameObject go = new GameObject("Ship");
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = new Vector3(6f, 2f, 20f);
        BoxCollider volume = Child(go, "ShipVolume", new Vector3(0f, 6f, 0f)).AddComponent<BoxCollider>();
        volume.isTrigger = true;
        volume.size = new Vector3(8f, 10f, 22f);
        Child(go, "Hull", Vector3.zero).AddComponent<Renderer>().sharedMaterials = new[] { Wood };
        GameObject mast = Child(go, "Mast", new Vector3(0f, 1f, 0f));
        Child(mast, "Sail", new Vector3(0f, 5f, 0f)).AddComponent<Renderer>().sharedMaterials = new[] { Sail };
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        Ship ship = go.AddComponent<Ship>();
        ship.m_mastObject = mast;
        return ship;
    }

    public static Player CreatePlayer(Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        Player.m_localPlayer = go.AddComponent<Player>();
        return Player.m_localPlayer;
    }

    // A prefab is an asset, not part of the world: it is made inactive, so nothing on it wakes.
    public static GameObject ShieldGeneratorPrefab(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 3f, 2f);
        go.AddComponent<Renderer>();
        go.AddComponent<AudioSource>();
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        ShieldGenerator shield = go.AddComponent<ShieldGenerator>();
        shield.m_shieldDome = Child(go, "Dome", Vector3.zero);
        shield.m_shieldDome.AddComponent<Renderer>();
        shield.m_energyParticlesFlare = Child(go, "Flare", new Vector3(0f, 2f, 0f));
        shield.m_energyParticlesFlare.AddComponent<Renderer>();
        GameObject particles = Child(go, "Particles", new Vector3(0f, 1f, 0f));
        particles.AddComponent<Renderer>();
        shield.m_energyParticles = new[] { particles };
        shield.m_coloredLights = new[] { Child(go, "Light", new Vector3(0f, 2f, 0f)).AddComponent<Light>() };
        return go;
    }
}
