/*
 * Seven item tiers; Common, Uncommon and Legendary share values with White, Green and Red.
 */
namespace SelriVo.Core.Bazaar
{
    public enum BazaarTier
    {
        White,
        Green,
        Red,
        Boss,
        Lunar,
        Equipment,
        LunarEquipment,
        Common = White,
        Uncommon = Green,
        Legendary = Red,
    }
}
