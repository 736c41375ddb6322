/*
 * Plugin identity constants: a shared ID, display name and version.
 */
namespace BonkCoop;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "BonkCoop";
    public const string PLUGIN_NAME = "BonkCoop";
    public const string PLUGIN_VERSION = "0.2.3";
}
