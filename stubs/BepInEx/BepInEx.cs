// Stand-in for BepInEx, the plug-in loader: the BepInPlugin attribute, BaseUnityPlugin with its
// Logger, and the Chainloader that puts a plug-in on its own GameObject as the loader does.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;

        protected ManualLogSource Logger
        {
            get
            {
                if (_logger == null)
                {
                    var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                    _logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
                }
                return _logger;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info : " + _source + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error : " + _source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in's settings file; the plug-in reads none.</summary>
    public sealed class ConfigFile { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Puts the plug-in on its own kept GameObject; Unity then calls its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (BaseUnityPlugin)go.AddComponent(pluginType);
        }
    }
}
