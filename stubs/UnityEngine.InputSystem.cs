// Stand-in for Unity's Input System (UnityEngine.InputSystem): input actions with bindings and a performed
// event. Plain, only what src/ calls, plus InputAction.Press(binding) so a host can press a key or button.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public class InputAction : IDisposable
    {
        static readonly List<InputAction> Actions = new();
        readonly List<string> _bindings = new();
        public string name { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;

        public InputAction(string name, InputActionType type, string binding)
        {
            this.name = name;
            if (binding != null) _bindings.Add(binding);
            lock (Actions) Actions.Add(this);
        }
        public void AddBinding(string path) => _bindings.Add(path);
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() { enabled = false; lock (Actions) Actions.Remove(this); }

        public static void Press(string binding)
        {
            InputAction[] pressed;
            lock (Actions) pressed = Actions.Where(a => a.enabled && a._bindings.Contains(binding, StringComparer.OrdinalIgnoreCase)).ToArray();
            foreach (InputAction action in pressed) action.performed?.Invoke(new CallbackContext());
        }

        public struct CallbackContext { }
    }
}
