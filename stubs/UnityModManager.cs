// Stand-in for Unity Mod Manager's API: the mod entry with its callbacks, a Logger writing to the
// console, and ModSettings saved to and read from Settings.xml in the mod's folder.
using System;
using System.IO;
using System.Xml.Serialization;

namespace UnityModManagerNet
{
    public static class UnityModManager
    {
        public class ModEntry
        {
            public ModEntry(ModInfo info, string path)
            {
                Info = info;
                Path = path;
                Logger = new ModLogger(info.Id);
            }

            public ModInfo Info { get; }
            public string Path { get; }
            public ModLogger Logger { get; }

            public Func<ModEntry, bool, bool> OnToggle;
            public Action<ModEntry> OnGUI;
            public Action<ModEntry> OnSaveGUI;
            public Action<ModEntry, float> OnUpdate;
            public Func<ModEntry, bool> OnUnload;

            public class ModInfo
            {
                public string Id;
                public string DisplayName;
                public string Author;
                public string Version;
                public string AssemblyName;
                public string EntryMethod;
            }

            public class ModLogger
            {
                private readonly string prefix;

                public ModLogger(string id)
                {
                    prefix = "[" + id + "] ";
                }

                public void Log(string text) => Console.WriteLine(prefix + text);
                public void Warning(string text) => Console.WriteLine(prefix + "[Warning] " + text);
                public void Error(string text) => Console.WriteLine(prefix + "[Error] " + text);
            }
        }

        public class ModSettings
        {
            /// <summary>
            /// Writes nothing in this stub, so only the static Save&lt;T&gt; creates Settings.xml;
            /// Unity Mod Manager's own base Save hands the object to that static Save.
            /// </summary>
            public virtual void Save(ModEntry modEntry)
            {
            }

            public virtual string GetPath(ModEntry modEntry) => System.IO.Path.Combine(modEntry.Path, "Settings.xml");

            public static void Save<T>(T data, ModEntry modEntry) where T : ModSettings, new()
            {
                try
                {
                    using (var writer = new StreamWriter(data.GetPath(modEntry)))
                        new XmlSerializer(typeof(T)).Serialize(writer, data);
                }
                catch (Exception e)
                {
                    modEntry.Logger.Error("Can't save " + data.GetPath(modEntry) + ": " + e.Message);
                }
            }

            public static T Load<T>(ModEntry modEntry) where T : ModSettings, new()
            {
                var t = new T();
                if (!File.Exists(t.GetPath(modEntry))) return t;
                try
                {
                    using (var reader = new StreamReader(t.GetPath(modEntry)))
                        return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
                catch (Exception e)
                {
                    modEntry.Logger.Error("Can't read " + t.GetPath(modEntry) + ": " + e.Message);
                    return t;
                }
            }
        }
    }
}
