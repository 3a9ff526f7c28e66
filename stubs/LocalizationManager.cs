// Stand-in for LocalizationManager, the library that loads a plug-in's translations into the
// game: Load reads the calling plug-in's embedded English.yml (key: text) into the game's
// Localization.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            string name = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".English.yml"));
            if (name == null) return;
            using var reader = new StreamReader(plugin.GetManifestResourceStream(name));
            var words = new Deserializer().Deserialize<Dictionary<string, string>>(reader);
            foreach (var word in words ?? new Dictionary<string, string>()) Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
