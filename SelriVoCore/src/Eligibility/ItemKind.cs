/*
 * Item categories; the names after the first fifteen reuse existing values, so they add no new
 * categories.
 */
namespace SelriVo.Core.Eligibility
{
    public enum ItemKind
    {
        White,
        Green,
        Red,
        Boss,
        Lunar,
        Void,
        Temporary,
        Scrap,
        Equipment,
        Other,
        Special,
        Unique,
        InteractableRelated,
        Forbidden,
        Ineligible,
        // Nomes do classificador do plugin para as mesmas categorias.
        Common = White,
        Uncommon = Green,
        Legendary = Red,
        TemporaryPickup = Temporary,
        NoTier = Other,
        PreEquip = Equipment,
    }
}
