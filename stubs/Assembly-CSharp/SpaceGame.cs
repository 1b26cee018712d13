/*
 * Stand-in for the game's space-side types (Assembly-CSharp): the Dark Fog relays and seeds
 * (tinders), the Dyson sphere's rockets, the Dyson swarm's sail bullets, and the star simulators
 * with their flare. They hold only the members the plug-in and its tests call. Movement is plain:
 * each logic step adds the speed it is given to the distance covered, a rocket or bullet flies a
 * fixed path at a fixed speed per tick, and a star's flare is set from its luminosity every frame.
 * A method the plug-in patches keeps the parameter names its patch binds and is never inlined.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A Dark Fog relay: it sails from its hive to a planet, where its carrier brings the base down.</summary>
public class DFRelayComponent
{
    public int id;

    /// <summary>Distance the relay has sailed.</summary>
    public double sailDistance;

    /// <summary>Distance the relay's carrier has moved.</summary>
    public double carrierDistance;

    /// <summary>A new relay, made by the hive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(int _id)
    {
        id = _id;
        sailDistance = 0;
        carrierDistance = 0;
    }

    /// <summary>A relay read back from a save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        id = r.ReadInt32();
    }

    /// <summary>One step of the relay's flight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RelaySailLogic(float speed)
    {
        sailDistance += speed;
    }

    /// <summary>One step of the relay's carrier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CarrierLogic(float speed)
    {
        carrierDistance += speed;
    }
}

/// <summary>A Dark Fog seed flying from its hive to another star.</summary>
public struct DFTinderComponent
{
    /// <summary>Distance the seed has flown.</summary>
    public double sailDistance;

    /// <summary>One step of the seed's flight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TinderSailLogic(float speed)
    {
        sailDistance += speed;
    }
}

/// <summary>A rocket flying from its silo up to a sphere node; id 0 marks a free slot.</summary>
public struct DysonRocket
{
    public int id;

    /// <summary>Distance left to the node, in metres.</summary>
    public double dist;

    /// <summary>Speed in metres per second.</summary>
    public float uSpeed;
}

/// <summary>A star's Dyson sphere and the rockets flying up to it.</summary>
public class DysonSphere
{
    public DysonRocket[] rocketPool = new DysonRocket[4];
    public int rocketCursor = 1;

    /// <summary>A rocket leaves its silo; returns its id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddDysonRocket(DysonRocket rocket)
    {
        if (rocketCursor == rocketPool.Length) Array.Resize(ref rocketPool, rocketPool.Length * 2);
        rocket.id = rocketCursor;
        rocketPool[rocketCursor] = rocket;
        return rocketCursor++;
    }

    /// <summary>One tick (1/60 s) of every rocket; a rocket that reaches its node leaves the pool.</summary>
    public void RocketGameTick()
    {
        for (int i = 1; i < rocketCursor; i++)
        {
            if (rocketPool[i].id == 0) continue;
            rocketPool[i].dist -= rocketPool[i].uSpeed / 60.0;
            if (rocketPool[i].dist <= 0) rocketPool[i].id = 0;
        }
    }
}

/// <summary>A sail flying from its ejector out to its orbit; id 0 marks a free slot.</summary>
public struct SailBullet
{
    public int id;

    /// <summary>Seconds flown.</summary>
    public float t;

    /// <summary>Seconds the whole flight takes.</summary>
    public float maxt;
}

/// <summary>A star's Dyson swarm and the sails flying out to it.</summary>
public class DysonSwarm
{
    public SailBullet[] bulletPool = new SailBullet[4];
    public int bulletCursor = 1;

    /// <summary>An ejector shoots a sail towards an orbit; returns its id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddBullet(SailBullet bullet, int orbitId)
    {
        if (bulletCursor == bulletPool.Length) Array.Resize(ref bulletPool, bulletPool.Length * 2);
        bullet.id = bulletCursor;
        bulletPool[bulletCursor] = bullet;
        return bulletCursor++;
    }

    /// <summary>One tick (1/60 s) of every sail; a sail that reaches its orbit leaves the pool.</summary>
    public void BulletGameTick(long time)
    {
        for (int i = 1; i < bulletCursor; i++)
        {
            if (bulletPool[i].id == 0) continue;
            bulletPool[i].t += 1f / 60f;
            if (bulletPool[i].t >= bulletPool[i].maxt) bulletPool[i].id = 0;
        }
    }
}

/// <summary>A star.</summary>
public class StarData
{
    public float luminosity;
}

/// <summary>Draws one star; its flare is set from the star's luminosity every frame.</summary>
public class StarSimulator : MonoBehaviour
{
    public StarData starData;

    /// <summary>Brightness of the star's flare.</summary>
    public float flareIntensity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        flareIntensity = starData.luminosity;
    }
}
