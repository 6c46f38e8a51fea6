// Stand-in for Unity's Input System: the host side sets each frame's mouse and keyboard.
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public sealed class Vector2Control
    {
        public Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public class ButtonControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }

        /// <summary>Pressed this frame, and held until Release.</summary>
        public void Press() => isPressed = wasPressedThisFrame = true;
        public void Release() => isPressed = false;
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control position { get; } = new();
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();

        internal void EndFrame() { leftButton.wasPressedThisFrame = false; scroll.Value = default; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        public KeyControl escapeKey { get; } = new();

        internal void EndFrame() => escapeKey.wasPressedThisFrame = false;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The Input System's UI module.</summary>
    public sealed class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The scene's event system.</summary>
    public sealed class EventSystem : MonoBehaviour { }
}
