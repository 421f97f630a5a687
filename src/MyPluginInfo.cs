/*
 * Constant plugin identifier, display name and version, all compile-time string literals.
 */
namespace MadeInAPeak;
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "MadeInAPeak";
    public const string PLUGIN_NAME = "MadeInAPeak";
    public const string PLUGIN_VERSION = "1.0.0";
}
