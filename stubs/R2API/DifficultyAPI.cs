// Stand-in for the R2API modding library's difficulty module (R2API.DifficultyAPI): a new difficulty
// goes into the game's difficulty catalog at once and gets its index there.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class DifficultyAPI
    {
        public const string PluginGUID = "com.bepis.r2api.difficulty";

        /// <summary>Registers the difficulty with its icon; returns its index (Invalid when refused).</summary>
        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef, Sprite icon)
        {
            if (difficultyDef == null) return DifficultyIndex.Invalid;
            if (icon) difficultyDef.iconSprite = icon;
            return DifficultyCatalog.Register(difficultyDef);
        }
    }
}
