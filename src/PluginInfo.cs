/*
 * Holds the plugin's identifier, display name and version as compile-time string constants.
 */
namespace DSPMolecularHub
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "DSP-MolecularHub";
        public const string PLUGIN_NAME = "DSP-MolecularHub";
        public const string PLUGIN_VERSION = "0.1.9";
    }
}
