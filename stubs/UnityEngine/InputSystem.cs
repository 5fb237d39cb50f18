// Stand-in for UnityEngine.InputSystem's mouse: plain device state the host or a test sets, nothing moved or pressed until then.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        private Vector2 state;

        public Vector2 ReadValue() => state;

        /// <summary>Not the Input System's: the host or a test sets what the control reports.</summary>
        public void Set(Vector2 value) => state = value;
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        /// <summary>The mouse in use; a desktop game has one. The host or a test may swap it or set null for none.</summary>
        public static Mouse current { get; set; } = new();

        /// <summary>The wheel's movement this frame.</summary>
        public Vector2Control scroll { get; } = new();
    }
}
