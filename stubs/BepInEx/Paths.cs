// Stand-in for the BepInEx plugin loader's folder layout (BepInEx.Paths): the loader's root is the
// BepInEx folder inside the current folder when the loader first asks for it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _gameRoot;

        /// <summary>The game's folder: the current folder at first use.</summary>
        public static string GameRootPath => _gameRoot ??= Directory.GetCurrentDirectory();

        /// <summary>&lt;game&gt;/BepInEx</summary>
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        /// <summary>&lt;game&gt;/BepInEx/config</summary>
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>&lt;game&gt;/BepInEx/plugins</summary>
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
