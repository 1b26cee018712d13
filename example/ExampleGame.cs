/*
 * The example's small game, made through the game's stand-ins: a new game with the mecha.
 */
using System.Text;

namespace Example
{
    /// <summary>A small running game.</summary>
    public sealed partial class ExampleGame
    {
        public GameData Data { get; private set; }

        /// <summary>A new game: the game data, its history set up for a new game, the player's mecha.</summary>
        public static ExampleGame NewGame()
        {
            var data = new GameData { gameName = "Example", mainPlayer = new Player() };
            GameMain.data = data;
            GameMain.gameTick = 0;
            data.history.SetForNewGame();
            data.mainPlayer.mecha.SetForNewGame();
            return new ExampleGame { Data = data, Remote = ExampleRemote.Create(data), Drones = ExampleDrones.Create(data) };
        }

        /// <summary>One game tick.</summary>
        public void Tick()
        {
            GameMain.gameTick++;
            Remote.Tick();
            Drones.Tick();
        }

        public string Summary()
        {
            var h = Data.history;
            var s = new StringBuilder();
            s.AppendLine("== Example summary ==");
            s.Append(Remote.Summary());
            s.Append(Drones.Summary());
            s.AppendLine($"logistics: drone {h.logisticDroneSpeed} m/s, ship sail {h.logisticShipSailSpeed} m/s, ship warp {h.logisticShipWarpSpeed} m/s");
            var m = Data.mainPlayer.mecha;
            s.AppendLine($"mecha: walk {m.walkSpeed} m/s, jump {m.jumpSpeed} m/s, sail {m.maxSailSpeed} m/s, warp {m.maxWarpSpeed} m/s");
            s.AppendLine($"mecha energy: walk {m.walkPower} W, jump {m.jumpEnergy} J, thrust per acc {m.thrustPowerPerAcc}, warp start per speed {m.warpStartPowerPerSpeed}, warp keep per speed {m.warpKeepingPowerPerSpeed}, flight take-off {m.flyTakeoffEnergy} J, flight {m.flyPower} W");
            s.Append(OptionWindowSummary());
            return s.ToString();
        }
    }
}
