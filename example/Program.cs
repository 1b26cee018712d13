/*
 * The host's part, and no more: loads the plug-in as BepInEx and Unity do (a GameObject,
 * AddComponent, which runs Awake, then Start), makes a small game through the stand-ins, runs frames
 * (the game's ticks, then the plug-in's Update), calls OnDestroy and prints what happened.
 */
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = Host.Load(Path.Combine(Directory.GetCurrentDirectory(), "example-run"));
            Console.Write(ExampleSettingsPanels.Listing());
            var game = ExampleGame.NewGame();
            // 80 game seconds (60 ticks a second): long enough for the drones' round trips (~44 s over
            // 100 m) and the vessel's interstellar round trip (~71 s).
            for (int frame = 0; frame < 4800; frame++)
            {
                game.Tick();
                host.Frame();
                game.UseOptionsPage(frame);
            }
            host.Destroy();
            Console.WriteLine(game.Summary());
            return 0;
        }
    }
}
