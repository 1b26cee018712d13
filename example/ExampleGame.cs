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
            return new ExampleGame { Data = data };
        }

        /// <summary>One game tick.</summary>
        public void Tick()
        {
            GameMain.gameTick++;
        }

        public string Summary()
        {
            var h = Data.history;
            var s = new StringBuilder();
            s.AppendLine("== Example summary ==");
            s.AppendLine($"logistics: drone {h.logisticDroneSpeed} m/s, ship sail {h.logisticShipSailSpeed} m/s, ship warp {h.logisticShipWarpSpeed} m/s");
            return s.ToString();
        }
    }
}
