// Stand-in for Unity's Input System (UnityEngine.InputSystem), which can't be had here: the host
// program presses a key by setting it for one frame.
namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();

        public Controls.KeyControl f8Key { get; } = new Controls.KeyControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; set; }
    }
}
