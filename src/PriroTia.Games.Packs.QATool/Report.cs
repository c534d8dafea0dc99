/*
 * Collects the warnings found while validating one pack, with a count of suppressed warnings and a
 * game-state flag, and enumerates as its warning list.
 */
using System.Collections;
using System.Collections.Generic;
using PriroTia.Games.Packs.QATool.Analyzers;

namespace PriroTia.Games.Packs.QATool
{
    public class Report : IEnumerable<Warning>
    {
        public readonly List<Warning> Warnings = new List<Warning>();
        public int SuppressionCount = 0;
        public bool GameStateExists = false;

        public int WarningCount => Warnings.Count;
        public void Add(Warning item)
        {
            // Add skips a warning already present by Equals; the list constructor copies its
            // sequence without this check.
            if (!Warnings.Contains(item))
                Warnings.Add(item);
        }

        public Report() { }
        public Report(IEnumerable<Warning> warnings) { Warnings.AddRange(warnings); }
        public IEnumerator<Warning> GetEnumerator() => Warnings.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Warnings.GetEnumerator();
    }
}
