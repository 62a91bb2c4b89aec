namespace SelriVo.Core.Elites
{
    public static class EliteRules
    {
        /// <summary>
        /// Dois índices distintos entre <paramref name="count"/>: <paramref name="a"/> direto e
        /// <paramref name="b"/> escolhido entre os restantes, pulando <paramref name="a"/>. Com um
        /// só elemento devolve (0, -1); sem nenhum, (-1, -1).
        /// </summary>
        public static (int first, int second) PickTwoDistinct(int count, int a, int b)
        {
            // An empty set returns -1 for both.
            if (count < 1)
            {
                return (-1, -1);
            }

            // A single element returns 0, and the second index -1 means there is no other one.
            if (count < 2)
            {
                return (0, -1);
            }

            // b ranges over count − 1 slots and skips a: with a = 2, b = 2 becomes 3, and b = 1
            // stays 1.
            return (a, b >= a ? b + 1 : b);
        }
    }
}
