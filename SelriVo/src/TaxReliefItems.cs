using BepInEx.Logging;
using RoR2;

namespace SelriVo;

// Registro de cada item Capitalismo (o resto da classe está em TaxFeature.cs).
public static partial class TaxReliefItems
{
    /// <summary>
    /// Creates one Capitalism item through <see cref="ModItem"/> and sets <c>d.Item</c>; the index is
    /// read lazily by <c>Index(d)</c>. On failure <c>d.Item</c> stays null and the item matches nothing.
    /// </summary>
    static void RegisterOne(Def d, ManualLogSource log)
    {
        // Icon per tier; a missing PNG falls back to the tier colour in d.Fallback.
        string icon = d.Tier switch
        {
            ItemTier.Tier1 => "capitalismo_branco.png",
            ItemTier.Tier2 => "capitalismo_verde.png",
            _ => "capitalismo_vermelho.png"
        };
        d.Item = ModItem.Register(d.Name, d.Token, d.Tier,
            new[] { ItemTag.Utility },
            icon, d.Fallback,
            ("Capitalism",
                "Less tax on purchases and more gold. One per player.",
                $"Reduces the health tax of the <style=cIsUtility>Artifact of Taxade</style> by <style=cIsHealing>{d.Percent}%</style> " +
                $"and increases <style=cIsUtility>gold gained</style> by <style=cIsUtility>{d.GoldPercent}%</style>, even without the artifact. " +
                "<style=cStack>At most one per player.</style>",
                "Those who own more pay less."),
            (d.PtName,
                "Menos taxa nas compras e mais ouro. Um por jogador.",
                $"Reduz a taxa de vida do <style=cIsUtility>Artefato Taxade</style> em <style=cIsHealing>{d.Percent}%</style> " +
                $"e aumenta o <style=cIsUtility>ouro ganho</style> em <style=cIsUtility>{d.GoldPercent}%</style>, mesmo sem o artefato. " +
                "<style=cStack>No máximo um por jogador.</style>",
                "Quem tem mais paga menos."),
            log);
    }
}
