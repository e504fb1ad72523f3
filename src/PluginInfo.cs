/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace AutoSmeltInBag
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "com.autosmeltinbag.dsp";
        public const string PLUGIN_NAME = "AutoSmeltInBag";
        public const string PLUGIN_VERSION = "0.1.0";
    }
}
