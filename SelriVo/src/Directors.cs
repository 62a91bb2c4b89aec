using System;
using System.Reflection;
using RoR2;

namespace SelriVo
{
    // A director that exists only to pay out has no money waves (null or an empty list),
    // so only a monster-team director with waves counts as a main monster director.
    internal static class Directors
    {
        // True while the reflected field still exists in this game version.
        public static bool Available { get { return MoneyWavesField != null; } }

        /// <summary>
        /// A private field reached by reflection. If it is absent this is null, Available is false
        /// and no director counts as a main monster director.
        /// </summary>
        private static readonly FieldInfo MoneyWavesField =
            typeof(CombatDirector).GetField("moneyWaves", BindingFlags.Instance | BindingFlags.NonPublic);

        public static System.Array GetMoneyWaves(CombatDirector d)
        {
            return MoneyWavesField != null ? MoneyWavesField.GetValue(d) as System.Array : null;
        }

        // A null or empty wave list means the director is not a main monster director.
        public static bool IsMainMonster(CombatDirector d)
        {
            // The type pattern also fails on null, so a missing field or list and an empty list
            // give the same false.
            return d.teamIndex == TeamIndex.Monster && GetMoneyWaves(d) is System.Array waves && waves.Length > 0;
        }
    }
}
