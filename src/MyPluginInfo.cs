/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace SMS_PalletsDisplay
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "SMS_PalletsDisplay";
        public const string PLUGIN_NAME = "Pallets Display";
        public const string PLUGIN_VERSION = "2.0.0";
    }
}
