// The stand-in for the Unity player: it builds the scene (Scene.cs), then runs the frame loop with
// the process's command line until Application.Quit, the log going to standard output. Nothing is
// drawn, so the news that the HUD would show is written to the log too, with the connection status
// and the game-over title when they change.
using GarteTo.Gameplay;
using GarteTo.Net;
using GarteTo.UI.Hud;
using TMPro;
using UnityEngine;

namespace GarteTo.Player
{
    public static class Program
    {
        public static int Main()
        {
            Scene.Build();
            GameCycle.Announced += (text, color) => Debug.Log(text);
            string status = ""; bool over = false;
            EngineLoop.EndOfFrame += () =>
            {
                string message = NetBootstrap.Instance.LastMessage;
                if (message != status && (status = message) != "") Debug.Log(message);
                if (HudRoot.Instance != null && over != HudRoot.Instance.GameOverVisible && (over = !over))
                    Debug.Log(GameObject.Find("Result title").GetComponent<TMP_Text>().text);
            };
            return EngineLoop.Run();
        }
    }
}
