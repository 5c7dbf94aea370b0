// Stand-in for the Input System's UI input module, written for this project: the component the HUD adds
// to its EventSystem. It sends no pointer or navigation events.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}
