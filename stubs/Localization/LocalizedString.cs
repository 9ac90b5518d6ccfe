// Stands for Unity's Localization package: LocalizedString reads its entry from the table
// Resources/Localization/<Table>.tsv, loaded through Resources (`key<TAB>text` lines, \n a newline).
using System.Collections.Generic;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        private static readonly Dictionary<string, Dictionary<string, string>> s_tables = new();

        public TableReference TableReference { get; set; }

        public TableEntryReference TableEntryReference { get; set; }

        public string GetLocalizedString()
        {
            var table = TableReference.TableCollectionName;
            var key = TableEntryReference.Key;
            if (key != null && Load(table).TryGetValue(key, out var text))
            {
                return text;
            }
            return $"No translation found for '{key}' in {table}";
        }

        private static Dictionary<string, string> Load(string table)
        {
            table ??= string.Empty;
            if (s_tables.TryGetValue(table, out var entries))
            {
                return entries;
            }

            entries = new Dictionary<string, string>();
            // The table is looked up by name only, with no locale, so the text is the same
            // whatever language is selected, where Unity reads the table of the selected locale.
            var asset = Resources.Load<TextAsset>("Localization/" + table);
            if (asset == null)
            {
                Debug.LogError($"String table '{table}' not found (Resources/Localization/{table}.tsv)");
            }
            else
            {
                foreach (var line in asset.text.Split('\n'))
                {
                    var tab = line.IndexOf('\t');
                    if (tab <= 0)
                    {
                        continue;
                    }
                    entries[line.Substring(0, tab)] = line.Substring(tab + 1).TrimEnd('\r').Replace("\\n", "\n");
                }
            }
            s_tables[table] = entries;
            return entries;
        }
    }
}
