/*
 * Stand-in for the mod loader (BepInEx): a plugin is a MonoBehaviour marked with BepInPlugin, and
 * the loader adds it to a GameObject, which runs its Awake.
 */
using System;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }
}
