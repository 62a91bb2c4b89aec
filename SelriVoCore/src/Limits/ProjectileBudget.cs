using System;

namespace SelriVo.Core.Limits
{
    /// <summary>Janela de um segundo</summary>
    public struct BudgetWindow
    {
        public float Start;
        public int Count;
        // Dano dos disparos barrados, repassado no próximo disparo permitido.
        public float PendingDamage;
    }

    /// <summary>
    /// Limite de disparos por segundo: o disparo barrado não se perde, o seu dano se acumula e
    /// sai junto com o próximo disparo permitido.
    /// </summary>
    public static class ProjectileBudget
    {
        /// <summary>
        /// Decide o disparo atual. Se permitido, devolve verdadeiro com o dano dele mais o
        /// pendente; se a janela está cheia, acumula o dano e devolve falso. Teto zero ou
        /// negativo não limita.
        /// </summary>
        public static bool Decide(ref BudgetWindow w, float now, int maxPerSecond, float damage, out float damageToFire)
        {
            // The window starts again after one second, or when the clock goes backwards.
            if (now - w.Start >= 1f || now < w.Start)
            {
                w.Start = now;
                w.Count = 0;
            }

            // The first maxPerSecond shots in each window pass. A limit of zero or less always
            // passes.
            if (maxPerSecond <= 0 || w.Count < maxPerSecond)
            {
                w.Count++;
                // Damage from blocked shots is added to the next allowed shot, then cleared so it
                // is paid only once.
                damageToFire = damage + w.PendingDamage;
                w.PendingDamage = 0f;
                return true;
            }

            // A blocked shot fires nothing now; its damage is kept for the next allowed shot.
            w.PendingDamage += damage;
            damageToFire = 0f;
            return false;
        }
    }
}
