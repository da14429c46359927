using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GalbeLix.Core.Assist;

/// <summary>
/// Danh mục ngôn ngữ dùng chung, nạp từ
/// <c>content/architecture/i18n/lexicon.json</c>.
///
/// Cách viết có sẵn của các khái niệm và động từ nằm trong
/// <c>IntentLexicon.cs</c>.
///
/// Tệp bị thiếu hay lỗi không làm hỏng tính năng: khi đó danh mục rỗng và chỉ
/// dùng bộ có sẵn.
/// </summary>
public static class LexiconFile
{
    private static readonly object Gate = new();

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? _terms;

    /// <summary>nghĩa → ngôn ngữ → thuật. Rỗng nếu không đọc được tệp.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Terms
    {
        get
        {
            if (_terms is not null)
            {
                return _terms;
            }

            lock (Gate)
            {
                // Same double-checked pattern as IntentLexicon; Load never returns null, so a
                // missing file is cached as an empty map and not retried until Reset.
                return _terms ??= Load();
            }
        }
    }

    /// <summary>Xóa danh mục đã nạp để lần sau đọc lại tệp.</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            _terms = null;
        }
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Load()
    {
        var empty = new Dictionary<string, IReadOnlyDictionary<string, string>>();

        // Paths are tried in order; the first existing file with a "terms" property wins, and a
        // file without it lets the search go on to the next path.
        foreach (var path in CandidatePaths())
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                using var stream = File.OpenRead(path);
                using var doc = JsonDocument.Parse(stream);
                if (!doc.RootElement.TryGetProperty("terms", out var terms))
                {
                    continue;
                }

                // Concept and language keys are matched case-insensitively; a later duplicate key
                // in the JSON overwrites the earlier one.
                var result = new Dictionary<string, IReadOnlyDictionary<string, string>>(
                    StringComparer.OrdinalIgnoreCase);

                foreach (var concept in terms.EnumerateObject())
                {
                    // Non-object concept entries and non-string language values are skipped
                    // silently, not treated as errors.
                    if (concept.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var byLang = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in concept.Value.EnumerateObject())
                    {
                        if (entry.Value.ValueKind == JsonValueKind.String)
                        {
                            // A JSON null value becomes an empty string, which IntentLexicon drops
                            // and Label passes over.
                            byLang[entry.Name] = entry.Value.GetString() ?? "";
                        }
                    }

                    result[concept.Name] = byLang;
                }

                return result;
            }
            catch (Exception)
            {
                // tệp lỗi: chỉ dùng bộ có sẵn
                return empty;
            }
        }

        return empty;
    }

    private static IEnumerable<string> CandidatePaths()
    {
        // Cạnh tệp chạy.
        yield return Path.Combine(AppContext.BaseDirectory,
            "content", "architecture", "i18n", "lexicon.json");

        // Đi ngược lên các thư mục cha, tối đa 8 cấp.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The first pass, at i = 0, repeats the base-directory path yielded above; the loop then
        // tries up to seven parent directories, fewer if it reaches the root.
        for (var i = 0; i < 8 && dir is not null; i++)
        {
            yield return Path.Combine(dir.FullName,
                "content", "architecture", "i18n", "lexicon.json");
            dir = dir.Parent;
        }
    }
}
