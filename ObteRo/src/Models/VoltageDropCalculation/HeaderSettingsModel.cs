/*
 * Keeps header labels and the ordered keys to show. The constructor checks that every key has a
 * label and copies both collections, so later changes to the caller's collections do not reach
 * this object.
 */
using System.Collections.ObjectModel;

namespace ObteRo.Models.VoltageDropCalculation;

public sealed class HeaderSettingsModel
{
    private readonly IReadOnlyDictionary<string, string> _labels;

    public IReadOnlyList<string> Keys { get; }

    public HeaderSettingsModel(Dictionary<string, string> labels, IReadOnlyList<string> keys)
    {
        ArgumentNullException.ThrowIfNull(labels);
        ArgumentNullException.ThrowIfNull(keys);

        foreach (string key in keys)
        {
            if (!labels.ContainsKey(key))
            {
                throw new ArgumentException($"Keys に '{key}' が含まれていますが、labels に存在しません。", nameof(keys));
            }
        }

        // Lookups here are ordinal, and the indexer throws for an unknown key, so use ContainsKey
        // first when a key may be absent.
        _labels = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(labels, StringComparer.Ordinal));

        Keys = new ReadOnlyCollection<string>(new List<string>(keys));
    }

    /// <summary>
    /// 指定したキーのラベルを返します。
    /// </summary>
    public string this[string key] => _labels[key];

    public bool ContainsKey(string key) => _labels.ContainsKey(key);
}
