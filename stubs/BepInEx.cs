/*
 * Stand-in for the BepInEx mod loader: a small working replacement of the members the plug-in uses.
 * The plug-in's name comes from its BepInPlugin attribute, settings live in memory (binding the same
 * section and key again returns the same entry), and log lines go to the console.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Identité du plug-in, lue par le chargeur.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    /// <summary>Classe de base des plug-ins : journal et configuration propres au plug-in.</summary>
    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Ensemble des réglages d'un plug-in, rangés par section et clé.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A section and key bound again return the entry already there, as the loader does.
            if (!_entries.TryGetValue((section, key), out object entry))
                _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }

    /// <summary>Un réglage ; SettingChanged est levé quand sa valeur change.</summary>
    public class ConfigEntry<T>
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Journal nommé : une ligne par message, avec son niveau et sa source.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}
