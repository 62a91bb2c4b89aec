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
        public static readonly string[] LinesPt = new[]
        {
            "Obrigado pelo dízimo! R$ {1} de vocês já viraram {0} de crédito em monstro.",
            "Sua generosidade foi notada: R$ {1} viraram +{0} de crédito de spawn.",
            "R$ {1} recolhidos, {0} de crédito investido em companhia para vocês.",
            "O diretor agradece a contribuição de R$ {1}. Os monstros também ({0} de crédito).",
        };

        /// <summary>As mesmas frases em inglês, na mesma ordem e com os mesmos argumentos.</summary>
        public static readonly string[] LinesEn = new[]
        {
            "Thanks for the tithe! Your $ {1} already became {0} monster credit.",
            "Your generosity was noticed: $ {1} became +{0} spawn credit.",
            "$ {1} collected, {0} credit invested in company for you.",
            "The director thanks you for the $ {1}. So do the monsters ({0} credit).",
        };

        /// <summary>Índice da frase, em ciclo (o mesmo de Format).</summary>
        public static int Line(int index) => (int)((uint)index % LinesPt.Length);

        /// <summary>Argumentos das frases: {0} crédito e {1} ouro, com milhares separados por ponto.</summary>
        public static string[] Args(double credit, ulong gold)
        {
            CultureInfo cult = CultureInfo.InvariantCulture;
            return new[] { Thousands(Math.Floor(credit).ToString("N0", cult)), Thousands(gold.ToString("N0", cult)) };
        }

        /// <summary>
        /// Texto pronto para o chat; o índice escolhe a frase, em ciclo.
        /// </summary>
        public static string Format(int index, double credit, ulong gold)
        {
            CultureInfo cult = CultureInfo.InvariantCulture;
            // Casting to uint before the modulo keeps negative indices in range, because they wrap
            // to large positive values.
            return "<color=#c792ea>Diretor:</color> " +
                   string.Format(cult, LinesPt[Line(index)], Args(credit, gold));
        }

        // Troca o separador de milhar invariante (vírgula) por ponto.
        private static string Thousands(string invariantN0)
        {
            // Assumes the invariant N0 format, where a comma is only ever the thousands separator.
            return invariantN0.Replace(',', '.');
        }
    }
}
