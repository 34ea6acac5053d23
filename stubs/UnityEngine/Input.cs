/*
 * Stand-in for Unity's Input System keyboard and the UI event system. The host presses a key for
 * one frame with Keyboard.Press (not a Unity API), and selects a text field through the event system.
 */
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();

        /// <summary>The key reads as pressed until the end of the next frame.</summary>
        public void Press(Key key) => this[key].wasPressedThisFrame = true;

        internal void EndFrame()
        {
            foreach (var k in keys.Values) k.wasPressedThisFrame = false;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        void Awake() => current = this;
    }
}
