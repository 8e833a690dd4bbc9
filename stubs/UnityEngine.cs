// Plain stand-in for the Unity engine: only what the plug-in and the mod loader's stand-in use.
using System;

namespace UnityEngine;

public class MonoBehaviour
{
}

public static class Mathf
{
    // Nearest whole number; a half goes to the even one, as the engine's does.
    public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
}
