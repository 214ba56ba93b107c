using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace JalvoVan.NwExport.Navisworks
{
    /// <summary>
    /// Looks at the model open in Navisworks and reports which categories and properties
    /// it actually contains. Used to offer real choices instead of making the user type.
    /// </summary>
    internal static class ModelScan
    {
        /// <summary>
        /// Walks up to <paramref name="sample"/> model items depth-first and returns the
        /// distinct category display names found on them.
        /// </summary>
        public static List<string> Categories(int sample = 500)
        {
            // Case-insensitive, so display names differing only in case collapse to one entry. The
            // output is sorted with the default string comparer.
            var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (ModelItem item in SampleItems(sample))
            {
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    if (!string.IsNullOrWhiteSpace(cat.DisplayName))
                        set.Add(cat.DisplayName);
                }
            }
            return set.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Properties whose values look like groupings (levels, areas, zones), each with
        /// its distinct-value count. High count = per-element data, skipped.
        /// </summary>
        public static List<LevelCandidate> LevelCandidates(int sample = 500, int maxDistinct = 40)
        {
            // Both maps use "category|property" keys. names keeps the two parts separately, so the
            // key never has to be split, even if a name contains '|'.
            var values = new Dictionary<string, HashSet<string>>();
            var names = new Dictionary<string, (string Cat, string Prop)>();

            foreach (ModelItem item in SampleItems(sample))
            {
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    foreach (DataProperty prop in cat.Properties)
                    {
                        string key = cat.DisplayName + "|" + prop.DisplayName;
                        string text = PropertyValueFormatter.ToText(prop.Value);
                        if (string.IsNullOrWhiteSpace(text))
                            continue;

                        if (!values.TryGetValue(key, out HashSet<string> seen))
                        {
                            seen = new HashSet<string>();
                            values[key] = seen;
                            names[key] = (cat.DisplayName, prop.DisplayName);
                        }
                        // Cap the set: we only need to know it is "more than a few".
                        if (seen.Count <= maxDistinct + 1)
                            seen.Add(text);
                    }
                }
            }

            var list = new List<LevelCandidate>();
            foreach (var kv in values)
            {
                int n = kv.Value.Count;
                // Fewer than 2 values cannot group anything, and more than maxDistinct is treated
                // as per-element data.
                if (n < 2 || n > maxDistinct)
                    continue;
                list.Add(new LevelCandidate
                {
                    Category = names[kv.Key].Cat,
                    Property = names[kv.Key].Prop,
                    DistinctValues = n
                });
            }

            // Strongest candidates first: level-ish names, then few distinct values.
            string[] hints = { "level", "storey", "story", "floor", "elevation", "area", "zone", "unit", "module", "discipline", "system" };
            // OrderByDescending on a bool puts hint matches first; ties then go to fewest distinct
            // values. Hints match as substrings, so "unit" also matches "units".
            return list
                .OrderByDescending(c => hints.Any(h =>
                    (c.Category + " " + c.Property).ToLowerInvariant().Contains(h)))
                .ThenBy(c => c.DistinctValues)
                .ToList();
        }

        /// <summary>Up to <paramref name="max"/> items, depth-first, visible geometry only.</summary>
        private static IEnumerable<ModelItem> SampleItems(int max)
        {
            // With no model open both scans return empty lists.
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.IsClear)
                yield break;

            var roots = doc.CurrentSelection.SelectedItems.Count > 0
                ? (IEnumerable<ModelItem>)doc.CurrentSelection.SelectedItems
                : doc.Models.RootItems;

            int n = 0;
            foreach (ModelItem root in roots)
            {
                foreach (ModelItem item in root.DescendantsAndSelf)
                {
                    // Skipped items do not count toward max. Items are not de-duplicated, so
                    // overlapping selections can yield one twice.
                    if (!item.HasGeometry || item.IsHidden)
                        continue;
                    yield return item;
                    if (++n >= max)
                        yield break;
                }
            }
        }

        public sealed class LevelCandidate
        {
            public string Category;
            public string Property;
            public int DistinctValues;
            /// <summary>
            /// Same format as the keys built in LevelCandidates.
            /// </summary>
            public string Key { get { return Category + "|" + Property; } }
            public override string ToString()
            {
                return Category + " > " + Property + "  (" + DistinctValues + " values)";
            }
        }
    }
}
