// Stand-in for the BepInEx plug-in loader, which can't be had here: NOT the real BepInEx.
// Only the members that the plug-in calls; settings come from BepInEx/config/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // Unlike BepInEx, whose ConfigFile writes the file with its default values, this stub
            // only ever reads the file and never creates or saves it.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // "Section.Key" -> the value written in the file.
        private readonly Dictionary<string, string> lues = new Dictionary<string, string>();

        public ConfigFile(string chemin)
        {
            if (!File.Exists(chemin))
                return;
            string section = "";
            foreach (string ligne in File.ReadAllLines(chemin))
            {
                string[] cleValeur = ligne.Split('=', 2);
                if (ligne.Trim().StartsWith("["))
                    section = ligne.Trim().Trim('[', ']');
                else if (cleValeur.Length == 2 && !ligne.Trim().StartsWith("#"))
                    lues[section + "." + cleValeur[0].Trim()] = cleValeur[1].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry here, whereas BepInEx returns the entry already bound for
        /// the same section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entree = new ConfigEntry<T>(configDescription);
            entree.Value = lues.TryGetValue(section + "." + key, out string lue)
                ? (T)Convert.ChangeType(lue, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return entree;
        }
    }

    public class ConfigDescription
    {
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase bornes;
        private T valeur;
        public ConfigEntry(ConfigDescription description) => bornes = description.AcceptableValues;

        // Kept within the range, from the file or when set.
        public T Value
        {
            get => valeur;
            set => valeur = bornes == null ? value : (T)bornes.Clamp(value);
        }
    }
}
