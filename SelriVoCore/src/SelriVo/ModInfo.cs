/*
 * Compile-time constants giving the mod's identifier, display name and version, plus the game
 * build string it targets.
 */
namespace SelriVo
{
    public static class ModInfo
    {
        public const string Guid = "com.velbetia.selrivo";
        public const string Name = "SelriVo";
        public const string Version = "0.10.4";
        public const string ExpectedGameVersion = "1.5.0#1224";
    }
}
