// Stand-in for the game's shield generator and the plain components the plug-in strips from
// or adds to objects. The generator's dome is "shown" by recording the centre and radius it
// last sent, which it sends only when the radius changes, as the game does.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public GameObject m_shieldDome;
    public GameObject m_energyParticlesFlare;
    public GameObject[] m_energyParticles;
    public Light[] m_coloredLights;
    public float m_maxFuel = 10f;
    public float m_defaultFuel;
    public float m_fuelPerDamage = 1f;
    public bool m_offWhenNoFuel = true;
    public float m_minShieldRadius = 8f;
    public float m_maxShieldRadius = 30f;
    // The dome as last sent: its centre and radius.
    public Vector3 m_shownPosition;
    public float m_shownRadius;
    float m_fuel;
    float m_radiusSent;

    void Awake()
    {
        m_fuel = m_defaultFuel;
        ZNetView nv = GetComponentInParent<ZNetView>();
        if (nv == null) return;
        nv.Register("RPC_AddFuel", sender => m_fuel = Mathf.Min(m_fuel + 1f, m_maxFuel));
        nv.Register("RPC_SetFuel", sender => m_fuel = m_maxFuel);
        nv.Register("RPC_Attack", sender => m_fuel = Mathf.Max(m_fuel - m_fuelPerDamage, 0f));
        nv.Register("RPC_HitNow", sender => m_radiusSent = 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        float radius = m_offWhenNoFuel && m_fuel <= 0f ? 0f
            : Mathf.Lerp(m_minShieldRadius, m_maxShieldRadius, m_fuel / m_maxFuel);
        if (radius == m_radiusSent) return;
        m_radiusSent = radius;
        m_shownPosition = transform.position;
        m_shownRadius = radius;
    }
}

public class ZSyncTransform : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class StaticPhysics : MonoBehaviour { }
public class Demister : MonoBehaviour { }
