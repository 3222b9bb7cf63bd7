// Stand-in for the optional mod menu (assembly BrigadeModMenu): its translation table (Lang) and
// the key-binding registry that mods register their keys in and its Controls screen rebinds.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace BrigadeModMenu
{
    public static class Lang
    {
        private static IDictionary<string, string> _table = new Dictionary<string, string>();

        // Raised by one each time the player picks a language.
        public static int Version { get; private set; }

        public static string T(string english) => _table.TryGetValue(english, out string text) ? text : english;

        public static void Select(IDictionary<string, string> table)
        {
            _table = table;
            Version++;
        }
    }

    public static class KeyBindings
    {
        private static readonly Dictionary<string, Key> Keys = new Dictionary<string, Key>();
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();

        // The Controls screen lists the bindings by their labels.
        public static IEnumerable<KeyValuePair<string, string>> Registered => Labels;
        public static Key Get(string id) => Keys[id];

        // A binding that is registered again keeps the key that the player chose.
        public static void Register(string id, string label, Key defaultKey)
        {
            Labels[id] = label;
            if (!Keys.ContainsKey(id)) Keys[id] = defaultKey;
        }

        // What the Controls screen does when the player binds another key.
        public static void Rebind(string id, Key key) => Keys[id] = Labels.ContainsKey(id) ? key : throw new KeyNotFoundException(id);
    }
}
