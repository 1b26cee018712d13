/*
 * Stand-in for the game's logistics station (StationComponent) and the records it keeps: its item
 * stores, the drones and vessels at work and their orders, the supply/demand pairs and the priority
 * locks. The tick and estimate methods the plug-in replaces keep plain vanilla-shaped bodies; what
 * the plug-in relies on (adding and taking items, the stores' supply and demand figures, the local
 * trip-time arithmetic its transpiler rewrites) does the real work.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ELogisticStorage { None, Supply, Demand }

public enum ERemoteRoutePriority { Ignore, Designated, High, Middle, Low }

/// <summary>
/// One item slot. localOrder and remoteOrder book what is on its way: negative for goods promised
/// out, positive for goods coming in, so the supply and demand figures leave booked goods out.
/// </summary>
public struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int localOrder;
    public int remoteOrder;
    public int max;
    public ELogisticStorage localLogic;
    public ELogisticStorage remoteLogic;

    public int totalOrdered => localOrder + remoteOrder;
    public int localSupplyCount => localLogic == ELogisticStorage.Supply ? count + localOrder : 0;
    public int remoteSupplyCount => remoteLogic == ELogisticStorage.Supply ? count + remoteOrder : 0;
    public int totalSupplyCount => localLogic == ELogisticStorage.Supply || remoteLogic == ELogisticStorage.Supply ? count + localOrder + remoteOrder : 0;
    public int localDemandCount => localLogic == ELogisticStorage.Demand ? max - count - localOrder : 0;
    public int remoteDemandCount => remoteLogic == ELogisticStorage.Demand ? max - count - remoteOrder : 0;
    public int totalDemandCount => localLogic == ELogisticStorage.Demand || remoteLogic == ELogisticStorage.Demand ? max - count - localOrder - remoteOrder : 0;
}

/// <summary>A supplying slot of one station paired with a demanding slot of another.</summary>
public struct SupplyDemandPair
{
    public int supplyId;
    public int supplyIndex;
    public int demandId;
    public int demandIndex;
}

public struct StationPriorityLock
{
    public int priorityIndex;
    public int lockTick;
}

/// <summary>A drone in flight: from begin to end, t along maxt, direction +1 out and -1 back.</summary>
public struct DroneData
{
    public Vector3 begin;
    public Vector3 end;
    public int endId;
    public float direction;
    public float maxt;
    public float t;
    public int itemId;
    public int itemCount;
    public int inc;
    public int gene;
}

/// <summary>A drone's bookings at its own station (this) and at the other one.</summary>
public struct LocalLogisticOrder
{
    public int otherStationId;
    public int thisIndex;
    public int otherIndex;
    public int itemId;
    public int thisOrdered;
    public int otherOrdered;

    public void ClearThis() { thisIndex = 0; thisOrdered = 0; }

    public void ClearOther() { otherStationId = 0; otherIndex = 0; otherOrdered = 0; }
}

/// <summary>A vessel's bookings at its own station (this) and at the far one.</summary>
public struct RemoteLogisticOrder
{
    public int otherStationGId;
    public int thisIndex;
    public int otherIndex;
    public int itemId;
    public int thisOrdered;
    public int otherOrdered;

    public void ClearThis() { thisIndex = 0; thisOrdered = 0; }

    public void ClearOther() { otherStationGId = 0; otherIndex = 0; otherOrdered = 0; }
}

/// <summary>A vessel at work: stage -2..2 (home pad, home dwell, transit, far dwell, far pad), direction +1 out and -1 back.</summary>
public struct ShipData
{
    public int stage;
    public int direction;
    public float t;
    public VectorLF3 uPos;
    public Vector3 uVel;
    public float uSpeed;
    public float warpState;
    public Quaternion uRot;
    public Vector3 uAngularVel;
    public float uAngularSpeed;
    public VectorLF3 pPosTemp;
    public Quaternion pRotTemp;
    public int otherGId;
    public int planetA;
    public int planetB;
    public int itemId;
    public int itemCount;
    public int inc;
    public int warperCnt;
    public int shipIndex;
}

/// <summary>What the renderer draws of a vessel: its pose and animation values.</summary>
public struct ShipRenderingData
{
    public Vector3 pos;
    public Quaternion rot;
    public Vector4 anim;
}

/// <summary>A logistics station.</summary>
public class StationComponent
{
    public int id;
    public int gid;
    public int planetId;
    public int gene;
    public bool isStellar;
    public bool isVeinCollector;
    public int minerId;

    public long energy;
    public long energyMax;
    public long energyPerTick;

    public StationStore[] storage = new StationStore[0];

    public int idleDroneCount;
    public int workDroneCount;
    public DroneData[] workDroneDatas = new DroneData[0];
    public LocalLogisticOrder[] workDroneOrders = new LocalLogisticOrder[0];
    public Vector3 droneDock;
    public int droneTaskInterval = 1;
    public int[] droneDispatchStatus = new int[10];
    public int droneStatusCursor;
    public int deliveryDrones = 100;
    public double tripRangeDrones = -1.0;
    public SupplyDemandPair[] localPairs = new SupplyDemandPair[0];
    public int localPairCount;
    public int localPairProcess;
    /// <summary>The station's own counter that stamps each dispatched drone's gene.</summary>
    private int _tmp_iter_local;

    public int idleShipCount;
    public int workShipCount;
    public ShipData[] workShipDatas = new ShipData[0];
    public RemoteLogisticOrder[] workShipOrders = new RemoteLogisticOrder[0];
    public ShipRenderingData[] shipRenderers = new ShipRenderingData[0];
    public Vector3[] shipDiskPos = new Vector3[0];
    public Quaternion[] shipDiskRot = new Quaternion[0];
    public Vector3 shipDockPos;
    public Quaternion shipDockRot = Quaternion.identity;
    public int warperCount;
    public int warperMaxCount = 50;
    public double warpEnableDist = 20000.0;
    public ERemoteRoutePriority routePriority = ERemoteRoutePriority.Ignore;
    public SupplyDemandPair[] remotePairs = new SupplyDemandPair[0];
    /// <summary>remotePairs is split in priority buckets: bucket i runs from remotePairOffsets[i] up to remotePairOffsets[i+1].</summary>
    public int[] remotePairOffsets;
    public int[] remotePairProcesses = new int[6];
    public StationPriorityLock[] priorityLocks = new StationPriorityLock[0];

    /// <summary>Sets the station up as the game builds it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(int _id, int _planetId, bool _isStellar)
    {
        id = _id;
        planetId = _planetId;
        isStellar = _isStellar;
    }

    /// <summary>Reads the station's vessels and their orders as Export wrote them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        id = r.ReadInt32();
        gid = r.ReadInt32();
        planetId = r.ReadInt32();
        isStellar = r.ReadBoolean();
        idleShipCount = r.ReadInt32();
        workShipCount = r.ReadInt32();
        int n = r.ReadInt32();
        workShipDatas = new ShipData[n];
        workShipOrders = new RemoteLogisticOrder[n];
        for (int i = 0; i < n; i++)
        {
            ref var s = ref workShipDatas[i];
            s.stage = r.ReadInt32();
            s.direction = r.ReadInt32();
            s.t = r.ReadSingle();
            s.uPos = new VectorLF3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
            s.uVel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            s.uSpeed = r.ReadSingle();
            s.warpState = r.ReadSingle();
            s.uRot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            s.uAngularVel = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            s.uAngularSpeed = r.ReadSingle();
            s.pPosTemp = new VectorLF3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
            s.pRotTemp = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            s.warperCnt = r.ReadInt32();
            s.otherGId = r.ReadInt32();
            s.planetA = r.ReadInt32();
            s.planetB = r.ReadInt32();
            s.itemId = r.ReadInt32();
            s.itemCount = r.ReadInt32();
            s.inc = r.ReadInt32();
            s.shipIndex = r.ReadInt32();
            ref var o = ref workShipOrders[i];
            o.otherStationGId = r.ReadInt32();
            o.thisIndex = r.ReadInt32();
            o.otherIndex = r.ReadInt32();
            o.itemId = r.ReadInt32();
            o.thisOrdered = r.ReadInt32();
            o.otherOrdered = r.ReadInt32();
        }
    }

    public void Export(BinaryWriter w)
    {
        w.Write(id);
        w.Write(gid);
        w.Write(planetId);
        w.Write(isStellar);
        w.Write(idleShipCount);
        w.Write(workShipCount);
        w.Write(workShipDatas.Length);
        for (int i = 0; i < workShipDatas.Length; i++)
        {
            var s = workShipDatas[i];
            w.Write(s.stage);
            w.Write(s.direction);
            w.Write(s.t);
            w.Write(s.uPos.x); w.Write(s.uPos.y); w.Write(s.uPos.z);
            w.Write(s.uVel.x); w.Write(s.uVel.y); w.Write(s.uVel.z);
            w.Write(s.uSpeed);
            w.Write(s.warpState);
            w.Write(s.uRot.x); w.Write(s.uRot.y); w.Write(s.uRot.z); w.Write(s.uRot.w);
            w.Write(s.uAngularVel.x); w.Write(s.uAngularVel.y); w.Write(s.uAngularVel.z);
            w.Write(s.uAngularSpeed);
            w.Write(s.pPosTemp.x); w.Write(s.pPosTemp.y); w.Write(s.pPosTemp.z);
            w.Write(s.pRotTemp.x); w.Write(s.pRotTemp.y); w.Write(s.pRotTemp.z); w.Write(s.pRotTemp.w);
            w.Write(s.warperCnt);
            w.Write(s.otherGId);
            w.Write(s.planetA);
            w.Write(s.planetB);
            w.Write(s.itemId);
            w.Write(s.itemCount);
            w.Write(s.inc);
            w.Write(s.shipIndex);
            var o = workShipOrders[i];
            w.Write(o.otherStationGId);
            w.Write(o.thisIndex);
            w.Write(o.otherIndex);
            w.Write(o.itemId);
            w.Write(o.thisOrdered);
            w.Write(o.otherOrdered);
        }
    }

    /// <summary>Adds to the first slot holding the item; returns what was added.</summary>
    public int AddItem(int itemId, int count, int inc)
    {
        if (itemId <= 0) return 0;
        lock (storage)
        {
            for (int i = 0; i < storage.Length; i++)
            {
                if (storage[i].itemId != itemId) continue;
                storage[i].count += count;
                storage[i].inc += inc;
                return count;
            }
        }
        return 0;
    }

    /// <summary>Takes up to count of the item; count and inc come back as what was taken (itemId 0 when none).</summary>
    public void TakeItem(ref int itemId, ref int count, ref int inc)
    {
        lock (storage)
        {
            for (int i = 0; i < storage.Length; i++)
            {
                if (itemId <= 0 || storage[i].itemId != itemId || storage[i].count <= 0) continue;
                int n = Math.Min(count, storage[i].count);
                int m = storage[i].count > 0 ? storage[i].inc * n / storage[i].count : 0;
                storage[i].count -= n;
                storage[i].inc -= m;
                count = n;
                inc = m;
                return;
            }
        }
        itemId = 0;
        count = 0;
        inc = 0;
    }

    /// <summary>A vessel is back on its pad: its render slot goes still.</summary>
    public void WorkShipBackToIdle(int shipIndex)
    {
        if (shipIndex >= 0 && shipIndex < shipRenderers.Length) shipRenderers[shipIndex] = default;
    }

    /// <summary>A local position on a body to universe space.</summary>
    public static void lpos2upos_out(ref VectorLF3 upos, ref Quaternion urot, ref Vector3 lpos, out VectorLF3 result)
    {
        result = upos + Maths.QRotateLF(urot, lpos);
    }

    public static void lpos2upos_out(ref VectorLF3 upos, ref Quaternion urot, ref VectorLF3 lpos, out VectorLF3 result)
    {
        result = upos + Maths.QRotateLF(urot, lpos);
    }

    public static void Vector3Cross_ref(ref Vector3 a, ref Vector3 b, out Vector3 result) => result = Vector3.Cross(a, b);

    /// <summary>
    /// Frames for a drone trip of tripLength meters: the flight at droneSpeed plus the two taxi
    /// legs at each end (12 m each way), flown at the taxi rate droneSpeed / 8.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double CalcLocalSingleTripTime(double tripLength, float droneSpeed)
    {
        double taxiRate = Math.Abs((double)(droneSpeed / 8f));
        return (tripLength / droneSpeed + 2.0 * 12.0 / (8.0 * taxiRate)) * 60.0;
    }

    /// <summary>The game's local (drone) tick; the plug-in replaces it with its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalTickLocal(PlanetFactory factory, int timeGene, float power, float droneSpeed, int droneCarries, StationComponent[] stationPool)
    {
    }

    /// <summary>The game's remote (vessel) tick; the plug-in replaces it with its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalTickRemote(PlanetFactory factory, int timeGene, float shipSailSpeed, float shipWarpSpeed, int shipCarries,
        StationComponent[] gStationPool, AstroData[] astroPoses, ref VectorLF3 relativePos, ref Quaternion relativeRot, bool starmap, int[] consumeRegister)
    {
    }

    /// <summary>The game's frames for a vessel trip; the plug-in replaces it with its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CalcRemoteSingleTripTime(AstroData[] astroPoses, StationComponent targetStation, float shipSailSpeed, float shipWarpSpeed, bool canWarp, int direction, int shipIndex)
    {
        return 0;
    }

    /// <summary>The game's frames left for a vessel in flight; the plug-in replaces it with its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CalcArrivalRemainingTime(AstroData[] astroPoses, StationComponent targetStation, float shipSailSpeed, float shipWarpSpeed, int shipIndex)
    {
        return 0;
    }
}
