// Stand-in for the Unity Input System (UnityEngine.InputSystem): keyboard, mouse and gamepad whose presses a host or a
// test queues (Keyboard.current.Press(Key.Enter), Mouse.current.Click(point), Gamepad.current.buttonSouth.Tap()); each
// queued state takes effect at the start of the next frame, so wasPressedThisFrame holds for that one frame.
// InputAction follows its bindings ("<Keyboard>/enter", "<Gamepad>/dpad", "<Mouse>/leftButton") and raises performed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static partial class InputSystem
    {
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        internal static readonly List<InputAction> actions = new List<InputAction>();

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            T d = new T();
            devices.Add(d);
            // Current changes only when a device is added; in Unity it also moves to whichever
            // device last received input.
            d.MakeCurrent();
            return d;
        }

        // Applies queued input states; the frame loop calls this at the start of each frame.
        internal static void Update()
        {
            Init();
            foreach (InputDevice d in devices.ToArray()) d.Apply();
            foreach (InputAction a in actions.ToArray()) a.Evaluate();
        }

        static bool initialized;
        // A keyboard and a mouse are present from the start; a gamepad only once added.
        internal static void Init()
        {
            if (initialized) return;
            initialized = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }
    }

    public partial class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string shortDisplayName { get; internal set; }
        public InputDevice device { get; internal set; }
        internal virtual void Apply() { }
        internal virtual bool Changed => false;
        internal readonly List<InputControl> controls = new List<InputControl>();
        internal T Add<T>(T c, string name, string display, string shortDisplay = null) where T : InputControl
        {
            c.name = name; c.displayName = display; c.shortDisplayName = shortDisplay; c.device = this as InputDevice ?? device;
            foreach (InputControl child in c.controls) child.device = c.device;
            controls.Add(c);
            return c;
        }
    }

    public partial class InputDevice : InputControl
    {
        internal virtual void MakeCurrent() { }
        internal override void Apply() { foreach (InputControl c in controls) c.Apply(); }
        internal InputControl Find(string controlPath)
        {
            InputControl c = this;
            foreach (string part in controlPath.Split('/'))
            {
                c = c.controls.FirstOrDefault(x => x.name.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (c == null) return null;
            }
            return c;
        }
    }

    public partial class Keyboard : InputDevice
    {
        static Keyboard s_current;
        public static Keyboard current { get { InputSystem.Init(); return s_current; } private set => s_current = value; }
        readonly KeyControl[] keys;
        readonly Queue<char> typed = new Queue<char>();
        public event Action<char> onTextInput;
        /// <summary>
        /// A fixed layout name in this stub; Unity reports the system's current keyboard layout.
        /// </summary>
        public string keyboardLayout => "US";

        public Keyboard()
        {
            name = "Keyboard"; displayName = "Keyboard"; device = this;
            keys = Enum.GetValues(typeof(Key)).Cast<Key>().Select(k => k == Key.None ? null : Add(new KeyControl(), ControlName(k), DisplayName(k))).ToArray();
            keys[(int)Key.UpArrow].direction = Vector2.up; keys[(int)Key.DownArrow].direction = Vector2.down;
            keys[(int)Key.LeftArrow].direction = Vector2.left; keys[(int)Key.RightArrow].direction = Vector2.right;
        }
        static string ControlName(Key k) { string n = k.ToString(); return char.ToLowerInvariant(n[0]) + n.Substring(1); }
        static string DisplayName(Key k)
        {
            string n = k.ToString();
            return n.StartsWith("Digit") ? n.Substring(5) : n.EndsWith("Arrow") ? n.Replace("Arrow", " Arrow") : n;
        }
        internal override void MakeCurrent() => current = this;

        public KeyControl this[Key key] => key == Key.None ? throw new ArgumentOutOfRangeException(nameof(key)) : keys[(int)key];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        // Host and test input: the state takes effect at the start of the next frame.
        public void Press(Key key) => this[key].Press();
        public void Tap(Key key) => this[key].Tap();
        // Queues text; each character reaches onTextInput at the start of the next frame.
        public void Type(string text) { foreach (char c in text) typed.Enqueue(c); }

        internal override void Apply()
        {
            base.Apply();
            while (typed.Count > 0) onTextInput?.Invoke(typed.Dequeue());
        }
    }

    public partial class Mouse : InputDevice
    {
        static Mouse s_current;
        public static Mouse current { get { InputSystem.Init(); return s_current; } private set => s_current = value; }
        public Vector2Control position { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        public Mouse()
        {
            name = "Mouse"; displayName = "Mouse"; device = this;
            position = Add(new Vector2Control(), "position", "Position");
            scroll = Add(new Vector2Control { resets = true }, "scroll", "Scroll");
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button", "LMB");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button", "RMB");
        }
        internal override void MakeCurrent() => current = this;

        // Host and test input, effective at the start of the next frame.
        public void MoveTo(Vector2 screenPoint) => position.Set(screenPoint);
        public void Scroll(Vector2 delta) => scroll.Set(delta);
        // Moves the pointer to screenPoint and presses then releases the left button over the next two frames.
        public void Click(Vector2 screenPoint) { MoveTo(screenPoint); leftButton.Tap(); }
    }

    public partial class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            name = "Gamepad"; displayName = "Gamepad"; device = this;
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South", "A");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East", "B");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder", "LB");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder", "RB");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press", "RS");
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
        }
        internal override void MakeCurrent() => current = this;
    }

    public partial class InputAction
    {
        readonly List<string> bindingPaths = new List<string>();
        object value;
        int performedFrame = -1;
        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;

        public InputAction(string name) { this.name = name; }
        // Bindings are control paths: "<Keyboard>/enter", "<Gamepad>/buttonSouth", "<Gamepad>/dpad", "<Mouse>/leftButton".
        public void AddBinding(string path) => bindingPaths.Add(path);
        public void Enable() { if (!enabled) { enabled = true; InputSystem.actions.Add(this); } }

        public bool WasPressedThisFrame() => performedFrame == Time.frameCount;
        /// <summary>
        /// Returns the value kept from the last performed callback, even after release; Unity reads
        /// the bound controls' current value, which returns to zero.
        /// </summary>
        public T ReadValue<T>() where T : struct => value is T t ? t : default;

        IEnumerable<InputControl> Controls()
        {
            foreach (string p in bindingPaths)
            {
                int close = p.IndexOf('>');
                // Only a plain <layout>/control path whose layout equals a device name matches
                // here; Unity also resolves derived layouts, usages and wildcards.
                if (!p.StartsWith("<") || close < 0) continue;
                string layout = p.Substring(1, close - 1), rest = p.Substring(close + 1).TrimStart('/');
                foreach (InputDevice d in InputSystem.devices)
                    if (d.name == layout && d.Find(rest) is InputControl c) yield return c;
            }
        }

        // Raises performed when a bound button goes down or a bound 2D control moves off centre.
        internal void Evaluate()
        {
            foreach (InputControl c in Controls())
            {
                // An arrow key or d-pad button yields its direction vector here; in Unity a button
                // bound to a Vector2 action needs a 2D vector composite.
                if (c is ButtonControl b && b.wasPressedThisFrame) value = b.direction != Vector2.zero ? b.direction : (object)1f;
                else if (c is Vector2Control v && v.Changed && v.ReadValue() != Vector2.zero) value = v.ReadValue();
                else continue;
                performedFrame = Time.frameCount;
                CallbackContext context = new CallbackContext(this, c);
                if (performed != null)
                    foreach (Action<CallbackContext> h in performed.GetInvocationList().Cast<Action<CallbackContext>>())
                        try { h(context); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        public partial struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputControl control) { this.action = action; this.control = control; }
            public InputAction action { get; }
            public InputControl control { get; }
            public T ReadValue<T>() where T : struct => action.ReadValue<T>();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : InputControl
    {
        readonly Queue<bool> queued = new Queue<bool>();
        int pressedFrame = -1, releasedFrame = -1;
        // For arrow keys and d-pad buttons: the direction a Vector2 action reads.
        internal Vector2 direction;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
        public float ReadValue() => isPressed ? 1 : 0;

        // Queues a state for the next frame; Tap queues a press and, for the frame after, a release.
        public void Press() => queued.Enqueue(true);
        public void Release() => queued.Enqueue(false);
        public void Tap() { Press(); Release(); }

        /// <summary>
        /// Takes one queued state per frame, so a press and a release never share a frame; Unity
        /// applies every event queued before the update, so both flags can hold at once.
        /// </summary>
        internal override void Apply()
        {
            if (queued.Count == 0) return;
            bool next = queued.Dequeue();
            if (next == isPressed) return;
            isPressed = next;
            if (next) pressedFrame = Time.frameCount; else releasedFrame = Time.frameCount;
        }
    }

    public partial class KeyControl : ButtonControl
    {
    }

    public partial class Vector2Control : InputControl
    {
        readonly Queue<Vector2> queued = new Queue<Vector2>();
        Vector2 current, previous;
        internal bool resets;
        public virtual Vector2 ReadValue() => current;
        // Queues a value for the next frame (a scroll delta lasts one frame).
        public void Set(Vector2 value) => queued.Enqueue(value);
        internal override bool Changed => current != previous;
        internal override void Apply()
        {
            previous = current;
            if (queued.Count > 0) current = queued.Dequeue();
            else if (resets) current = Vector2.zero;
        }
    }

    public partial class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        Vector2 last, now;
        public DpadControl()
        {
            up = Add(new ButtonControl { direction = Vector2.up }, "up", "Up");
            down = Add(new ButtonControl { direction = Vector2.down }, "down", "Down");
            left = Add(new ButtonControl { direction = Vector2.left }, "left", "Left");
            right = Add(new ButtonControl { direction = Vector2.right }, "right", "Right");
        }
        public override Vector2 ReadValue() => now;
        internal override bool Changed => now != last;
        internal override void Apply()
        {
            foreach (InputControl c in controls) c.Apply();
            last = now;
            now = new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        }
    }
}
