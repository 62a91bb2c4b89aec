using System;
using System.Reflection;
using RoR2;

namespace SelriVo
{
    // Leitura por reflection do campo privado `moneyWaves` do CombatDirector.
    // O diretor principal de monstros é o do time Monster que tem ondas de dinheiro.
    internal static class Directors
    {
        private static readonly FieldInfo MoneyWavesField =
            typeof(CombatDirector).GetField("moneyWaves", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// When false, the field was not found, GetMoneyWaves returns null, and IsMainMonster is
        /// always false.
        /// </summary>
        public static bool Available => MoneyWavesField != null;

        public static Array GetMoneyWaves(CombatDirector d)
            => MoneyWavesField?.GetValue(d) as Array;

        public static bool IsMainMonster(CombatDirector d)
            => d.teamIndex == TeamIndex.Monster && GetMoneyWaves(d) is Array a && a.Length > 0;
    }
}
