// Stand-in for the Unity engine's Input System: actions, mouse and touchscreen, with the calls a host
// makes to feed them (a held value, a press for one frame, pointer down, move and up).
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int pressFrame = -1, releaseFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;

        /// <summary>Stand-in call: the change is seen in the next frame.</summary>
        public void SetPressed(bool pressed)
        {
            if (pressed == isPressed) return;
            isPressed = pressed;
            if (pressed) pressFrame = Time.frameCount + 1; else releaseFrame = Time.frameCount + 1;
        }
    }

    public class Vector2Control
    {
        private Vector2 current;
        public Vector2 ReadValue() => current;
        /// <summary>Stand-in call.</summary>
        public void SetValue(Vector2 value) => current = value;
    }

    public class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class InputAction
    {
        private Vector2 held;
        private int pressFrame = -1;
        public bool enabled { get; private set; }
        public void Enable() => enabled = true;

        /// <summary>A disabled action reads nothing, as in the engine.</summary>
        public T ReadValue<T>() where T : struct => enabled && held is T v ? v : default;
        public bool WasPressedThisFrame() => enabled && pressFrame == Time.frameCount;

        /// <summary>Stand-in call: the value stays until changed.</summary>
        public void Hold(Vector2 value) => held = value;
        /// <summary>Stand-in call: pressed in the next frame only.</summary>
        public void Press() => pressFrame = Time.frameCount + 1;
    }

    public class InputActionReference : Object
    {
        public InputAction action { get; } = new InputAction();
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Touchscreen
    {
        public static Touchscreen current { get; internal set; }
        public IReadOnlyList<TouchControl> touches { get; } = new[] { new TouchControl() };
    }
}
