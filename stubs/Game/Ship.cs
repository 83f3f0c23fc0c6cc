// Stand-in for the game's ship and the characters aboard it. The ship's fixed tick runs its own
// sail (sized by the speed setting, mast turned into the wind) and, with gravity on, lets it
// sink back to the sea, where it floats still. Characters walk, jump, fall, ride decks and
// hold the helm, whose keys step the speed setting and set the rudder.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    static readonly Speed[] Steps = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
    // Every ship loaded, for the characters that land on decks.
    internal static readonly List<Ship> s_ships = new List<Ship>();
    // The direction the wind blows to.
    public static Vector3 s_windDir = Quaternion.Euler(0f, 120f, 0f) * Vector3.forward;

    public GameObject m_mastObject;
    // 0 furled, 1 full.
    public float m_sailSize;
    internal Speed m_speed;
    internal float m_rudderValue;

    void Awake() { s_ships.Add(this); }
    void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    public Speed GetSpeedSetting() => m_speed;
    public float GetRudderValue() => m_rudderValue;
    internal void StepSpeed(int step) { m_speed = Steps[Math.Clamp(Array.IndexOf(Steps, m_speed) + step, 0, Steps.Length - 1)]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        UpdateSail(dt);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || !body.useGravity) return;
        if (transform.position.y > 0f)
        {
            body.linearVelocity = body.linearVelocity + Vector3.up * (-9.81f * dt);
            return;
        }
        Vector3 p = transform.position;
        p.y = 0f;
        transform.position = p;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSail(float dt)
    {
        UpdateSailSize(dt);
        // The sail's back takes the wind, so the mast looks against it.
        if (m_mastObject != null)
            m_mastObject.transform.rotation = Quaternion.RotateTowards(m_mastObject.transform.rotation,
                Quaternion.LookRotation(-s_windDir, transform.up), 30f * dt);
    }

    void UpdateSailSize(float dt)
    {
        float target = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        m_sailSize = Mathf.MoveTowards(m_sailSize, target, dt);
    }
}

public class Character : MonoBehaviour
{
    const float WalkSpeed = 4f;
    const float JumpSpeed = 8f;
    const float Gravity = 20f;

    // The ship under the character while on its deck or at its helm.
    internal Ship m_ship;
    internal bool m_grounded = true;
    internal bool m_attached;
    internal Vector3 m_moveDir;
    internal bool m_jump;
    internal bool m_crouch;
    public int InNumShipVolumes;

    public bool IsOnGround() => m_grounded;
    public bool IsAttached() => m_attached;
    public Ship GetStandingOnShip() => m_grounded ? m_ship : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        Vector3 pos = transform.position;
        Ship.s_ships.RemoveAll(s => s == null);
        InNumShipVolumes = 0;
        foreach (Ship s in Ship.s_ships)
            foreach (BoxCollider c in s.GetComponentsInChildren<BoxCollider>(false))
                if (c.isTrigger && c.bounds.Contains(pos)) InNumShipVolumes++;

        // Jump or crouch at the helm lets go of it.
        if (m_attached && (m_jump || m_crouch)) m_attached = false;
        Vector3 move = m_attached ? Vector3.zero : m_moveDir * WalkSpeed;

        if (!m_grounded)
        {
            // Falling: lands on the deck under it, or on the ground.
            Ship under = body.linearVelocity.y <= 0f ? DeckUnder(pos) : null;
            if (under != null) m_ship = under;
            if (under == null && pos.y > 0f)
            {
                Vector3 vel = body.linearVelocity;
                ApplyGroundForce(ref vel, move);
                vel.y -= Gravity * dt;
                body.linearVelocity = vel;
                return;
            }
            m_grounded = true;
        }

        if (m_ship != null)
        {
            // On a deck the character moves with the hull; walking off it, it falls.
            Vector3 local = m_ship.transform.InverseTransformPoint(pos);
            if (!OverDeck(m_ship, local))
            {
                m_ship = null;
                m_grounded = false;
                return;
            }
            local.y = DeckHeight(m_ship);
            transform.position = m_ship.transform.TransformPoint(local);
            Rigidbody hull = m_ship.GetComponent<Rigidbody>();
            body.linearVelocity = hull.linearVelocity + move
                + Vector3.Cross(hull.angularVelocity, transform.position - m_ship.transform.position);
        }
        else
        {
            m_ship = null;
            pos.y = 0f;
            transform.position = pos;
            body.linearVelocity = move;
        }

        if (m_jump && !m_attached)
        {
            m_ship = null;
            m_grounded = false;
            body.linearVelocity = body.linearVelocity + Vector3.up * JumpSpeed;
        }
    }

    // In the air the horizontal velocity is rebuilt from the character's own movement.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        vel.x = targetVel.x;
        vel.z = targetVel.z;
    }

    static Ship DeckUnder(Vector3 pos)
    {
        foreach (Ship s in Ship.s_ships)
        {
            Vector3 local = s.transform.InverseTransformPoint(pos);
            if (OverDeck(s, local) && local.y <= DeckHeight(s) && local.y > DeckHeight(s) - 1f) return s;
        }
        return null;
    }

    // The ship's own box collider is its hull; its top is the deck.
    static bool OverDeck(Ship s, Vector3 local)
    {
        BoxCollider hull = s.GetComponent<BoxCollider>();
        return Math.Abs(local.x - hull.center.x) <= hull.size.x / 2f && Math.Abs(local.z - hull.center.z) <= hull.size.z / 2f;
    }

    static float DeckHeight(Ship s)
    {
        BoxCollider hull = s.GetComponent<BoxCollider>();
        return hull.center.y + hull.size.y / 2f;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public Ship GetControlledShip() => m_attached ? m_ship : null;
    public void Message(MessageHud.MessageType type, string msg) { Console.Out.WriteLine($"[{type}] {msg}"); }

    void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    // W, S, A and D walk, or at the helm step the speed setting and set the rudder; Space
    // jumps, LeftControl crouches and E takes or leaves the helm of the ship underfoot.
    void Update()
    {
        float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        Ship ship = GetControlledShip();
        if (ship != null)
        {
            if (Input.GetKeyDown(KeyCode.W)) ship.StepSpeed(1);
            if (Input.GetKeyDown(KeyCode.S)) ship.StepSpeed(-1);
            ship.m_rudderValue = x;
        }
        SetControls(new Vector3(x, 0f, z), Input.GetKey(KeyCode.Space), Input.GetKey(KeyCode.LeftControl),
            Input.GetKeyDown(KeyCode.E));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool jump, bool crouch, bool use)
    {
        m_moveDir = movedir;
        m_jump = jump;
        m_crouch = crouch;
        if (use && m_ship != null && m_grounded) m_attached = !m_attached;
    }
}
