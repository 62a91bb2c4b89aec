using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SelriVo.Core.Spend
{
    /// <summary>Participante da tabela final, ordenada por ouro.</summary>
    public readonly struct SpendRow
    {
        public SpendRow(int id, string name, int purchases, long gold)
        {
            Id = id;
            Name = name;
            Purchases = purchases;
            Gold = gold;
        }

        public int Id { get; }
        public string Name { get; }
        public int Purchases { get; }
        public long Gold { get; }
    }

    /// <summary>
    /// Livro-caixa de gastos: conta compras e ouro gasto por participante, identificado pelo
    /// número, e lista do que mais gastou ao que menos.
    /// </summary>
    public sealed class SpendLedger
    {
        /// <summary>
        /// Keyed by id, so the same player keeps one entry even if their name changes.
        /// </summary>
        private readonly Dictionary<int, Entry> _byId = new Dictionary<int, Entry>();

        /// <summary>Quantos participantes estão na tabela.</summary>
        public int Players
        {
            get { return _byId.Count; }
        }

        /// <summary>Se o participante já está na tabela.</summary>
        public bool Knows(int id)
        {
            return _byId.ContainsKey(id);
        }

        /// <summary>
        /// Uma compra de um participante: o nome só é pedido na primeira; o ouro positivo é
        /// somado, saturando em <see cref="long.MaxValue"/>.
        /// </summary>
        public void Add(int id, Func<string> name, long gold)
        {
            // The name factory is called only when the id is new, so the cost of looking up the
            // name is paid once per player.
            if (!_byId.TryGetValue(id, out var entry))
            {
                // A null name falls back to "#" and the id in invariant digits, such as "#7".
                entry = new Entry { Name = name() ?? ("#" + id.ToString(CultureInfo.InvariantCulture)) };
                _byId[id] = entry;
            }

            // Every call counts as a purchase, even when the gold is zero or negative.
            entry.Purchases++;
            if (gold > 0)
            {
                // The subtraction is written so the check itself cannot overflow; the sum
                // saturates at long.MaxValue.
                entry.Gold = long.MaxValue - entry.Gold < gold ? long.MaxValue : entry.Gold + gold;
            }
        }

        /// <summary>Esquece todos os participantes.</summary>
        public void Clear()
        {
            // Removes all entries, so counts and names start fresh on the next Add.
            _byId.Clear();
        }

        /// <summary>A tabela ordenada do que mais gastou ao que menos.</summary>
        public SpendRow[] Snapshot()
        {
            // This is a copy: changes to the ledger afterwards do not affect the returned array.
            var rows = new SpendRow[_byId.Count];
            int i = 0;
            foreach (KeyValuePair<int, Entry> kv in _byId)
            {
                rows[i++] = new SpendRow(kv.Key, kv.Value.Name, kv.Value.Purchases, kv.Value.Gold);
            }

            // Comparing b to a sorts by descending gold. Array.Sort is not stable, so the order of
            // equal-gold rows is not fixed.
            Array.Sort(rows, (a, b) => b.Gold.CompareTo(a.Gold));
            return rows;
        }

        /// <summary>
        /// A tabela em texto, uma linha por participante com colunas separadas por " | ", e o
        /// total no fim.
        /// </summary>
        public static string Format(SpendRow[] rows)
        {
            // An empty table yields a single message instead of a header with a zero total.
            if (rows.Length == 0)
            {
                return "Nenhuma compra registrada nesta run.";
            }

            // Uses a header line with "\n" separators, no trailing newline.
            var board = new StringBuilder("Jogador | Compras | Ouro gasto");
            long total = 0;
            foreach (var row in rows)
            {
                board.Append('\n').Append(row.Name).Append(" | ").Append(row.Purchases)
                    .Append(" | ").Append(row.Gold);
                total += row.Gold;
            }

            // The empty middle column keeps the total row aligned with the three columns.
            board.Append("\nTotal | | ").Append(total);
            return board.ToString();
        }

        private sealed class Entry
        {
            public string Name;
            public int Purchases;
            public long Gold;
        }
    }
}
