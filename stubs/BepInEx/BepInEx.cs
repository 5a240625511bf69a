// Stand-in for BepInEx (BaseUnityPlugin, BepInPlugin) and BepInEx.Logging (ManualLogSource).
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        /// <summary>
        /// Only Name is kept and GUID and Version are ignored, unlike BepInEx, whose attribute
        /// exposes all three.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
        public string Name { get; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    // Writes through UnityEngine.Debug with BepInEx's console prefix, e.g. "[Info   :Name] text".
    public partial class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) => _sourceName = sourceName;
        private string Format(string level, object data) => $"[{level,-7}:{_sourceName}] {data}";
        public void LogInfo(object data) => Debug.Log(Format("Info", data));
        public void LogWarning(object data) => Debug.LogWarning(Format("Warning", data));
        public void LogError(object data) => Debug.LogError(Format("Error", data));
    }
}
