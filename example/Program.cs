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
            var game = ExampleGame.NewGame();
            for (int frame = 0; frame < 600; frame++)
            {
                game.Tick();
                host.Frame();
            }
            host.Destroy();
            Console.WriteLine(game.Summary());
            return 0;
        }
    }
}
