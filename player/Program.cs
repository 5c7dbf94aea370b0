// The stand-in for the Unity player: it builds the scene (Scene.cs), then runs the frame loop with
// the process's command line until Application.Quit, the log going to standard output. Nothing is
// drawn, so the news that the HUD would show is written to the log too.
using GarteTo.Gameplay;
using UnityEngine;

namespace GarteTo.Player
{
    public static class Program
    {
        public static int Main()
        {
            Scene.Build();
            GameCycle.Announced += (text, color) => Debug.Log(text);
            return EngineLoop.Run();
        }
    }
}
