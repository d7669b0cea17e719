// Stand-in for Unity's Input System: an actions asset with maps, actions and their bindings (with overrides),
// the binding display string, the keyboard and gamepad, and PlayerInput. Not the Input System: no device
// produces input here, so no control is active and no device is current.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        // Finds "Action" or "Map/Action".
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Matching here is by name only and case-sensitive, while the Input System also
            // accepts an action's ID and ignores case.
            InputAction found = _maps.SelectMany(m => m.Actions)
                .FirstOrDefault(a => a.name == actionNameOrId || a.Map.name + "/" + a.name == actionNameOrId);
            if (found == null && throwIfNotFound) throw new System.ArgumentException($"No action '{actionNameOrId}'");
            return found;
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> Actions = new List<InputAction>();

        internal InputActionMap(string name) => this.name = name;

        public string name { get; }

        public InputAction AddAction(string name)
        {
            var action = new InputAction(this, name);
            Actions.Add(action);
            return action;
        }
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        internal InputAction(InputActionMap map, string name)
        {
            Map = map;
            this.name = name;
        }

        internal InputActionMap Map { get; }
        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public InputControl activeControl { get; }

        public void AddBinding(string path) => _bindings.Add(new InputBinding { path = path });

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            InputBinding binding = _bindings[bindingIndex];
            binding.overridePath = path;
            _bindings[bindingIndex] = binding;
        }

        public int GetBindingIndexForControl(InputControl control) => _bindings.FindIndex(b => b.effectivePath == control.path);

        // The name of the bound control, as "<Keyboard>/e" shows "E".
        public string GetBindingDisplayString(int bindingIndex)
        {
            string path = _bindings[bindingIndex].effectivePath;
            string control = path.Substring(path.LastIndexOf('/') + 1);
            return control.Length == 0 ? string.Empty : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }

        public string GetBindingDisplayString() => string.Join(" | ", _bindings.Select((b, i) => GetBindingDisplayString(i)));
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public class InputControl
    {
        public string path { get; protected set; }
    }

    public class InputDevice : InputControl
    {
        public double lastUpdateTime { get; protected set; }
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; }
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; }
    }

    public sealed class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
