using System;
using System.Globalization;

namespace SelriVo.Core.Gold
{
    /// <summary>
    /// Agradecimento do dízimo: mensagem do diretor no chat dizendo quanto ouro foi recolhido e
    /// quanto crédito de monstro ele virou, com milhares separados por ponto.
    /// </summary>
    public static class TitheThanks
    {
        /// <summary>
        /// Se a mensagem é devida: intervalo positivo, ao menos 1 de crédito pendente e o
        /// intervalo passado desde a última (intervalo que não é número nunca dispara).
        /// </summary>
        public static bool Due(double now, double lastPost, double interval, double pendingCredit)
        {
            // A NaN interval fails the first comparison, so it never fires.
            return interval > 0d && pendingCredit >= 1d && now - lastPost >= interval;
        }

        /// <summary>
        /// {0} is the credit and {1} is the gold, matching the argument order in Format.
        /// </summary>
        private static readonly string[] Lines = new[]
        {
            "Obrigado pelo dízimo! R$ {1} de vocês já viraram {0} de crédito em monstro.",
            "Sua generosidade foi notada: R$ {1} viraram +{0} de crédito de spawn.",
            "R$ {1} recolhidos, {0} de crédito investido em companhia para vocês.",
            "O diretor agradece a contribuição de R$ {1}. Os monstros também ({0} de crédito).",
        };

        /// <summary>
        /// Texto pronto para o chat; o índice escolhe a frase, em ciclo.
        /// </summary>
        public static string Format(int index, double credit, ulong gold)
        {
            CultureInfo cult = CultureInfo.InvariantCulture;
            // Casting to uint before the modulo keeps negative indices in range, because they wrap
            // to large positive values.
            string tail = "<color=#c792ea>Diretor:</color> " +
                          string.Format(cult, Lines[(uint)index % Lines.Length],
                              Thousands(Math.Floor(credit).ToString("N0", cult)),
                              Thousands(gold.ToString("N0", cult)));
            return tail;
        }

        // Troca o separador de milhar invariante (vírgula) por ponto.
        private static string Thousands(string invariantN0)
        {
            // Assumes the invariant N0 format, where a comma is only ever the thousands separator.
            return invariantN0.Replace(',', '.');
        }
    }
}
