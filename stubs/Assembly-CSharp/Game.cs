/*
 * Stand-in for the game's own types (Assembly-CSharp), which cannot be had outside the game. They sit
 * in the global namespace as in the game and hold only the members the plug-in calls: plain data
 * holders, with small real bodies where the plug-in depends on the effect. A method the plug-in
 * patches keeps the parameter names its patch binds and is never inlined, so a patch applies at
 * every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The running game: its data, history, player and tick counter.</summary>
public static class GameMain
{
    public static GameData data;
    public static long gameTick;
    /// <summary>The sandbox tools are on (a sandbox game): vessels warp without warpers.</summary>
    public static bool sandboxToolsEnabled;

    public static GameHistoryData history => data?.history;

    public static Player mainPlayer => data?.mainPlayer;

    /// <summary>The star of the system the player is in; null between stars.</summary>
    public static StarData localStar;
}

public class GameData
{
    public string gameName = "";
    public GameHistoryData history = new GameHistoryData();
    public Player mainPlayer;
    public ProductionStatistics statistics = new ProductionStatistics();
}

public class ProductionStatistics
{
    public TrafficStatistics traffic = new TrafficStatistics();
}

/// <summary>Counts items moved by logistics, per planet and per star.</summary>
public class TrafficStatistics
{
    /// <summary>Counts by (kind, planet or star id, item id); kind is the Register method's name.</summary>
    public readonly Dictionary<(string kind, int id, int itemId), long> counts = new Dictionary<(string, int, int), long>();

    private void Add(string kind, int id, int itemId, int count)
    {
        counts.TryGetValue((kind, id, itemId), out var n);
        counts[(kind, id, itemId)] = n + count;
    }

    public void RegisterPlanetInternalStat(int planetId, int itemId, int count) => Add("PlanetInternal", planetId, itemId, count);
    public void RegisterPlanetInputStat(int planetId, int itemId, int count) => Add("PlanetInput", planetId, itemId, count);
    public void RegisterPlanetOutputStat(int planetId, int itemId, int count) => Add("PlanetOutput", planetId, itemId, count);
    public void RegisterStarInternalStat(int starId, int itemId, int count) => Add("StarInternal", starId, itemId, count);
    public void RegisterStarInputStat(int starId, int itemId, int count) => Add("StarInput", starId, itemId, count);
    public void RegisterStarOutputStat(int starId, int itemId, int count) => Add("StarOutput", starId, itemId, count);
}

public struct TechState
{
    public bool unlocked;
    public int curLevel;
    public int maxLevel;
}

/// <summary>What the player has researched, and the logistics speeds that follow from it.</summary>
public partial class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public float logisticDroneSpeed;
    public float logisticShipSailSpeed;
    public float logisticShipWarpSpeed;

    /// <summary>The vanilla starting values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetForNewGame()
    {
        logisticDroneSpeed = 8f;
        logisticShipSailSpeed = 400f;
        logisticShipWarpSpeed = 400000f;
    }

    /// <summary>Reads the three logistics speeds as Export wrote them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        logisticDroneSpeed = r.ReadSingle();
        logisticShipSailSpeed = r.ReadSingle();
        logisticShipWarpSpeed = r.ReadSingle();
    }

    public void Export(BinaryWriter w)
    {
        w.Write(logisticDroneSpeed);
        w.Write(logisticShipSailSpeed);
        w.Write(logisticShipWarpSpeed);
    }
}

public class Player
{
    public Mecha mecha = new Mecha();
}

/// <summary>The player's mecha: its movement speeds and energy costs.</summary>
public partial class Mecha
{
    public float walkSpeed;
    public float jumpSpeed;
    public float maxSailSpeed;
    public float maxWarpSpeed;
    public double walkPower;
    public double jumpEnergy;
    public double thrustPowerPerAcc;
    public double warpStartPowerPerSpeed;
    public double warpKeepingPowerPerSpeed;
}

/// <summary>A game mode's starting values.</summary>
public class ModeConfig
{
    public float mechaWalkSpeed = 5f;
    public float mechaJumpSpeed = 32f;
    public double mechaWalkPower = 15000.0;
    public double mechaJumpEnergy = 25000.0;
    public float mechaThrustPowerPerAcc = 24000f;
    public double mechaWarpStartPowerPerSpeed = 1600.0;
    public double mechaWarpKeepingPowerPerSpeed = 100.0;
    public float mechaSailSpeedMax = 1000f;
    public float mechaWarpSpeedMax = 1000000f;
}

public class Configs
{
    private static readonly ModeConfig _freeMode = new ModeConfig();

    public static ModeConfig freeMode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _freeMode;
    }
}

public static class GameConfig
{
    public static string gameVersion = "0.10.0";
    public static int build = 1;
    public static string gameSaveFolder = Path.Combine(Path.GetTempPath(), "Save") + Path.DirectorySeparatorChar;
}

public class GameSave
{
    public const string saveExt = ".dsv";

    /// <summary>
    /// Loads a save: true when the save exists, in which case GameMain.data becomes a new game
    /// named after it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        if (!File.Exists(GameConfig.gameSaveFolder + saveName + saveExt)) return false;
        GameMain.data = new GameData { gameName = saveName, mainPlayer = new Player() };
        return true;
    }
}

/// <summary>A prototype's values as read from the game's tables.</summary>
public class PrefabDesc
{
    public float unitMaxMovementSpeed;
    public float unitMaxMovementAcceleration;
    public float unitMarchMovementSpeed;
    public float fleetMaxMovementSpeed;
    public float fleetMaxMovementAcceleration;

    /// <summary>Stand-in for reading a prefab: takes the enemy movement values given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadPrefab(float unitSpeed, float unitAcceleration, float marchSpeed, float fleetSpeed, float fleetAcceleration)
    {
        unitMaxMovementSpeed = unitSpeed;
        unitMaxMovementAcceleration = unitAcceleration;
        unitMarchMovementSpeed = marchSpeed;
        fleetMaxMovementSpeed = fleetSpeed;
        fleetMaxMovementAcceleration = fleetAcceleration;
    }
}

public class TechProto
{
    public int ID;
    public int Level;
    public int MaxLevel;
    public double[] UnlockValues;
}

public class TechProtoSet
{
    public TechProto[] dataArray = new TechProto[0];

    public TechProto Select(int id) => Array.Find(dataArray, t => t.ID == id);
}

/// <summary>The game's data tables.</summary>
public static class LDB
{
    public static TechProtoSet techs;
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
}

public class UIGame : MonoBehaviour
{
    public UITechTree techTree;
}

public class UITechTree : MonoBehaviour
{
}

/// <summary>A node of the tech tree; UpdateInfoComplete rebuilds its text.</summary>
public class UITechNode : MonoBehaviour
{
    public bool destroyed;
    public int infoUpdates;

    public void UpdateInfoComplete() => infoUpdates++;
}

public class MinerComponent
{
    public int veinCount;
}

public class FactorySystem
{
    public MinerComponent[] minerPool = new MinerComponent[1];
}

/// <summary>One planet's factory: its id, the game data and what a delivery notifies.</summary>
public class PlanetFactory
{
    public int planetId;
    public GameData gameData;
    public FactorySystem factorySystem = new FactorySystem();
    public int droneDeliveries;
    public int shipDeliveries;
    /// <summary>The item count each drone delivery notice carried, in the order they came.</summary>
    public List<int> droneDeliveryCounts = new List<int>();

    public void NotifyDroneDelivery(PlanetFactory factory, StationComponent from, StationComponent to, int itemId, int itemCount) { droneDeliveries++; droneDeliveryCounts.Add(itemCount); }

    public void NotifyShipDelivery(int planetA, StationComponent from, int planetB, StationComponent to, int itemId, int itemCount) => shipDeliveries++;
}
