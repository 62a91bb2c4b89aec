namespace SelriVo.Core.Progression
{
    /// <summary>
    /// Resumo da run usado pela nota: jogadores, duração, cargas, mortes, abates e dano sofrido em
    /// barras de vida.
    /// </summary>
    public readonly struct RunStats
    {
        public RunStats(
            int players,
            double seconds,
            int chargedStages,
            double chargeSeconds,
            int deaths,
            int kills,
            double healthBarsLost,
            bool won)
        {
            Players = players;
            Seconds = seconds;
            ChargedStages = chargedStages;
            ChargeSeconds = chargeSeconds;
            Deaths = deaths;
            Kills = kills;
            HealthBarsLost = healthBarsLost;
            Won = won;
        }

        /// <summary>Jogadores na run (zero ou negativo contam como um na nota)</summary>
        public int Players { get; }

        /// <summary>Duração da run em segundos</summary>
        public double Seconds { get; }

        /// <summary>Fases com carga medida</summary>
        public int ChargedStages { get; }

        /// <summary>Soma dos segundos de carga das fases acima</summary>
        public double ChargeSeconds { get; }

        /// <summary>Mortes somadas</summary>
        public int Deaths { get; }

        /// <summary>Monstros abatidos</summary>
        public int Kills { get; }

        /// <summary>Dano sofrido em barras de vida perdidas</summary>
        public double HealthBarsLost { get; }

        /// <summary>Se a run acabou em vitória</summary>
        public bool Won { get; }
    }
}
