// Small working replacement for the BepInEx mod loader's log: a line a message, on the console.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    private readonly string sourceName;

    public ManualLogSource(string sourceName) => this.sourceName = sourceName;

    public void LogInfo(object data) => Console.WriteLine($"[Info: {sourceName}] {data}");

    public void LogError(object data) => Console.WriteLine($"[Error: {sourceName}] {data}");
}
