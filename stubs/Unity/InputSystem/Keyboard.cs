// Stand-in for Unity's Input System keyboard (UnityEngine.InputSystem): keys the host releases for one frame, and a
// keyboard the host can unplug (current is then null).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only three keys exist here, while Unity's Key enum covers the whole keyboard.
    /// </summary>
    public enum Key
    {
        Enter,
        Tab,
        NumpadEnter
    }

    public class Keyboard
    {
        private static readonly Keyboard plugged = new Keyboard();

        public static Keyboard current { get; private set; } = plugged;

        // Host call: plugs the keyboard in or out.
        public static void Attach(bool attached)
        {
            current = attached ? plugged : null;
        }

        public readonly KeyControl tabKey = new KeyControl();
        public readonly KeyControl enterKey = new KeyControl();
        public readonly KeyControl numpadEnterKey = new KeyControl();

        static Keyboard()
        {
            Engine.OnFrameEnd += () => plugged.Clear();
            Engine.OnReset += () =>
            {
                s_Generation++;
                current = plugged;
                plugged.Clear();
            };
        }

        // Host call: the key goes up at the start of the next frame, so that frame's Update sees it.
        public void Release(Key key)
        {
            KeyControl control = key switch
            {
                Key.Enter => enterKey,
                Key.Tab => tabKey,
                Key.NumpadEnter => numpadEnterKey,
                _ => null
            };
            if (control != null)
            {
                int generation = s_Generation;
                Engine.Post(() =>
                {
                    if (generation == s_Generation)
                    {
                        control.wasReleasedThisFrame = true;
                    }
                });
            }
        }

        // Bumped on reset so that a release posted before it is dropped.
        private static int s_Generation;

        private void Clear()
        {
            tabKey.wasReleasedThisFrame = false;
            enterKey.wasReleasedThisFrame = false;
            numpadEnterKey.wasReleasedThisFrame = false;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool wasReleasedThisFrame { get; internal set; }
    }
}
