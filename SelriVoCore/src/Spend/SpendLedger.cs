/*
 * Accumulates purchase counts and gold spent per player id during a run, then copies them into
 * rows sorted by gold for display. Add creates an entry the first time an id appears, and Snapshot
 * copies and sorts the entries. Format renders a Portuguese table, and Clear empties the ledger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SelriVo.Core.Spend
{
    /// <summary>Immutable copy for UI and tests. Rows do not depend on Unity or IL2CPP.</summary>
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

    /// <summary>Per-run cumulative printer spending by stable player id/order.</summary>
    public sealed class SpendLedger
    {
        readonly Dictionary<int, Entry> _byId = new Dictionary<int, Entry>();
        public int Players => _byId.Count;
        public bool Knows(int id) => _byId.ContainsKey(id);

        public void Add(int id, Func<string> name, long gold)
        {
            // The name callback runs only for a new id, so later names are ignored; a null name
            // falls back to "#" followed by the id.
            if (!_byId.TryGetValue(id, out var e))
                _byId[id] = e = new Entry { Name = name() ?? "#" + id.ToString(CultureInfo.InvariantCulture) };
            e.Purchases++;
            // Every call counts one purchase, but only positive gold is added, and the sum
            // saturates at long.MaxValue instead of wrapping.
            if (gold > 0) e.Gold = e.Gold > long.MaxValue - gold ? long.MaxValue : e.Gold + gold;
        }

        public void Clear() => _byId.Clear();

        public SpendRow[] Snapshot()
        {
            var rows = new SpendRow[_byId.Count];
            int i = 0;
            foreach (var p in _byId) rows[i++] = new SpendRow(p.Key, p.Value.Name, p.Value.Purchases, p.Value.Gold);
            // Highest spender first; Array.Sort is not stable, so rows with equal gold may come
            // out in any order.
            Array.Sort(rows, (a, b) => b.Gold.CompareTo(a.Gold));
            return rows;
        }

        public static string Format(SpendRow[] rows)
        {
            // An empty snapshot yields a single message line instead of the header and total.
            if (rows.Length == 0) return "Nenhuma compra registrada nesta run.";
            var sb = new StringBuilder("Jogador | Compras | Ouro gasto");
            long total = 0;
            foreach (var r in rows) { sb.Append('\n').Append(r.Name).Append(" | ").Append(r.Purchases).Append(" | ").Append(r.Gold); total += r.Gold; }
            sb.Append("\nTotal | | ").Append(total);
            return sb.ToString();
        }

        sealed class Entry { public string Name; public int Purchases; public long Gold; }
    }
}
