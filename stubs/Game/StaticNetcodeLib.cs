// Stand-in for StaticNetcodeLib (its plug-in and the StaticNetcode attribute): written for this mod's stand-in host, not StaticNetcodeLib's code.
using System;
using BepInEx;

namespace StaticNetcodeLib
{
    // On one host the static [ServerRpc] and [ClientRpc] methods simply run where they are called.
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticNetcodeAttribute : Attribute
    {
    }

    [BepInPlugin("Xilophor.StaticNetcodeLib", "StaticNetcodeLib", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
