/*
 * Stand-in for the game's mecha code (Assembly-CSharp): the mecha's set-up for a new game and its
 * import after a load, the tech-unlock code that adds to its walk, sail and warp speed, the flight
 * and sail movement steps and the flight energy costs. Plain bodies that use the values, so a patch
 * on them shows its effect when they run. The flight cost fields, the step fields and the function
 * numbers are this stand-in's own; the game's are not known here.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Mecha
{
    /// <summary>Vanilla energy of one take-off into flight, J.</summary>
    public const double VanillaFlyTakeoffEnergy = 100000.0;

    /// <summary>Vanilla power staying in flight draws, W (1000 J per tick at 60 ticks a second).</summary>
    public const double VanillaFlyPower = 60000.0;

    /// <summary>Energy held in the mecha's core, J; the flight step draws on it.</summary>
    public double coreEnergy;

    /// <summary>Energy one take-off into flight costs, J.</summary>
    public double flyTakeoffEnergy;

    /// <summary>Power staying in flight draws, W.</summary>
    public double flyPower;

    /// <summary>A new game: the stats from the free-mode config, the flight costs at vanilla.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetForNewGame()
    {
        var mode = Configs.freeMode;
        walkSpeed = mode.mechaWalkSpeed;
        jumpSpeed = mode.mechaJumpSpeed;
        maxSailSpeed = mode.mechaSailSpeedMax;
        maxWarpSpeed = mode.mechaWarpSpeedMax;
        walkPower = mode.mechaWalkPower;
        jumpEnergy = mode.mechaJumpEnergy;
        thrustPowerPerAcc = mode.mechaThrustPowerPerAcc;
        warpStartPowerPerSpeed = mode.mechaWarpStartPowerPerSpeed;
        warpKeepingPowerPerSpeed = mode.mechaWarpKeepingPowerPerSpeed;
        flyTakeoffEnergy = VanillaFlyTakeoffEnergy;
        flyPower = VanillaFlyPower;
    }

    /// <summary>A load: the stats as Export saved them (tech additions included), the flight costs at vanilla.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        walkSpeed = r.ReadSingle();
        jumpSpeed = r.ReadSingle();
        maxSailSpeed = r.ReadSingle();
        maxWarpSpeed = r.ReadSingle();
        walkPower = r.ReadDouble();
        jumpEnergy = r.ReadDouble();
        thrustPowerPerAcc = r.ReadDouble();
        warpStartPowerPerSpeed = r.ReadDouble();
        warpKeepingPowerPerSpeed = r.ReadDouble();
        flyTakeoffEnergy = VanillaFlyTakeoffEnergy;
        flyPower = VanillaFlyPower;
    }

    public void Export(BinaryWriter w)
    {
        w.Write(walkSpeed);
        w.Write(jumpSpeed);
        w.Write(maxSailSpeed);
        w.Write(maxWarpSpeed);
        w.Write(walkPower);
        w.Write(jumpEnergy);
        w.Write(thrustPowerPerAcc);
        w.Write(warpStartPowerPerSpeed);
        w.Write(warpKeepingPowerPerSpeed);
    }
}

public partial class GameHistoryData
{
    public const int WalkSpeedFunction = 3;
    public const int SailSpeedFunction = 11;
    public const int WarpSpeedFunction = 12;

    /// <summary>
    /// A tech's unlock function: adds its value to the main player's mecha walk or sail speed, or
    /// value × 40000 to its warp speed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockTechFunction(int func, double value, int level)
    {
        var mecha = GameMain.mainPlayer?.mecha;
        if (mecha == null) return;
        switch (func)
        {
            case WalkSpeedFunction: mecha.walkSpeed += (float)value; break;
            case SailSpeedFunction: mecha.maxSailSpeed += (float)value; break;
            case WarpSpeedFunction: mecha.maxWarpSpeed += (float)value * 40000f; break;
        }
    }
}

/// <summary>The flight step: the first tick takes off, each tick draws flight power and sets the velocity.</summary>
public class PlayerMove_Fly
{
    /// <summary>Vanilla flight speed, m/s.</summary>
    public const float FlySpeed = 20f;

    public Mecha mecha;
    public bool inFlight;
    /// <summary>Where the player steers, a unit vector.</summary>
    public Vector3 moveDirection;
    public Vector3 velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long timei)
    {
        if (!inFlight)
        {
            mecha.coreEnergy -= mecha.flyTakeoffEnergy;
            inFlight = true;
        }
        mecha.coreEnergy -= mecha.flyPower / 60.0;
        velocity = moveDirection * FlySpeed;
    }
}

/// <summary>The sail step: each tick speeds up along the heading, up to the mecha's max sail speed.</summary>
public class PlayerMove_Sail
{
    /// <summary>Vanilla sail acceleration, m/s² (1 m/s per tick).</summary>
    public const double SailAcceleration = 60.0;

    public Mecha mecha;
    /// <summary>Where the mecha sails, a unit vector.</summary>
    public VectorLF3 heading;
    public VectorLF3 uVelocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long timei)
    {
        var speed = Math.Min(uVelocity.magnitude + SailAcceleration / 60.0, mecha.maxSailSpeed);
        uVelocity = heading * speed;
    }
}
