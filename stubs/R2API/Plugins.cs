// Stand-in for the R2API modding library's plugin records: the core and each module a plugin can
// depend on load as plugins, which announces their GUIDs to the loader (Chainloader.PluginInfos).
using BepInEx;

namespace R2API
{
    [BepInPlugin(PluginGUID, "R2API", PluginVersion)]
    public sealed class R2APIPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api";
        public const string PluginVersion = "1.0.0";
    }

    [BepInPlugin(ItemAPI.PluginGUID, "R2API.Items", R2APIPlugin.PluginVersion)]
    [BepInDependency(ContentAddition.PluginGUID)]
    public sealed class ItemsPlugin : BaseUnityPlugin { }

    [BepInPlugin(LanguageAPI.PluginGUID, "R2API.Language", R2APIPlugin.PluginVersion)]
    public sealed class LanguagePlugin : BaseUnityPlugin { }

    [BepInPlugin(ContentAddition.PluginGUID, "R2API.ContentManagement", R2APIPlugin.PluginVersion)]
    public sealed class ContentManagementPlugin : BaseUnityPlugin
    {
        // The content pack is handed to the game's ContentManager as soon as this module loads.
        private void Awake() => _ = R2APIContent.Pack;
    }

    [BepInPlugin(EliteAPI.PluginGUID, "R2API.Elites", R2APIPlugin.PluginVersion)]
    [BepInDependency(ContentAddition.PluginGUID)]
    public sealed class ElitesPlugin : BaseUnityPlugin { }

    [BepInPlugin(DifficultyAPI.PluginGUID, "R2API.Difficulty", R2APIPlugin.PluginVersion)]
    public sealed class DifficultyPlugin : BaseUnityPlugin { }

    /// <summary>The networking module: messages between machines; here there is one machine, so it only announces itself.</summary>
    [BepInPlugin("com.bepis.r2api.networking", "R2API.Networking", R2APIPlugin.PluginVersion)]
    public sealed class NetworkingPlugin : BaseUnityPlugin { }
}
