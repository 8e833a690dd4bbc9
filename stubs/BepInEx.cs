// Small working replacement for the BepInEx mod loader's plug-in types, and for the loader's
// part of creating a plug-in and starting it as the engine would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

// Which game process the plug-in is for; metadata only here.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInProcess : Attribute
{
    public BepInProcess(string processName) => ProcessName = processName;

    public string ProcessName { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // The log and the settings file are named after the plug-in's own BepInPlugin attribute.
    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

public static class Chainloader
{
    // Creates the class marked BepInPlugin in the assembly and calls its Awake, as the engine
    // does when the loader adds the plug-in to the scene.
    public static BaseUnityPlugin LoadPlugin(Assembly assembly)
    {
        var type = assembly.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin)));
        var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            ?.Invoke(plugin, null);
        return plugin;
    }
}
