// Stand-in for Jotunn, the modding library the plug-in depends on: its plug-in GUID, the
// network compatibility attribute, and the attributes class read by the configuration manager.
using System;
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness versionStrictness)
        {
            EnforceModOnClients = enforceModOnClients;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}

/// <summary>
/// Extra setting flags shown by the configuration manager; IsAdminOnly marks server-controlled
/// settings.
/// </summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
