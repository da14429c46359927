using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Ui;

/// <summary>
/// tile-command-history-nav: Con trỏ duyệt lịch sử lệnh cho dock (↑/↓), giống AutoCAD.
/// Không đụng Autocomplete; index -1 = draft gõ của user.
/// </summary>
public sealed class CommandHistoryCursor
{
    int _index = -1;
    string _draft = "";

    /// <summary>Lên — cũ hơn (bắt đầu từ cuối lịch sử).</summary>
    public string? MoveUp(IReadOnlyList<string>? history, string? currentDraft)
    {
        if (history == null || history.Count == 0) return null;
        // The draft is saved only on the first step up, so repeated presses keep what the user had
        // typed.
        if (_index < 0) _draft = currentDraft ?? "";
        int next = _index < 0 ? history.Count - 1 : _index - 1;
        // At the oldest entry the index stays put, and that entry keeps being returned.
        if (next < 0) return Display(history[0]);
        _index = next;
        return Display(history[_index]);
    }

    /// <summary>Xuống — mới hơn; quá cuối thì về draft.</summary>
    public string? MoveDown(IReadOnlyList<string>? history)
    {
        // When not browsing, Down returns the saved draft and does not move.
        if (_index < 0) return _draft;
        _index++;
        // Past the newest entry, or when the history is gone or shorter, browsing ends and the
        // draft comes back.
        if (history == null || _index >= history.Count)
        {
            _index = -1;
            return _draft;
        }
        return Display(history[_index]);
    }

    /// <summary>Reset sau Enter hoặc gõ tay.</summary>
    public void Reset()
    {
        _index = -1;
        _draft = "";
    }

    /// <summary>Strip prefix Command:/> từ dòng history — trả đúng phần user gõ.</summary>
    public static string Display(string? raw)
    {
        var t = (raw ?? "").Trim();
        if (t.StartsWith("Command:", StringComparison.OrdinalIgnoreCase))
            t = t["Command:".Length..].Trim();
        // "> " is matched with its trailing space, so ">LINE" keeps its bracket.
        if (t.StartsWith("> ", StringComparison.Ordinal))
            t = t[2..].Trim();
        return t;
    }

    /// <summary>v1.5 chip: top N tên lệnh gần nhất từ history (newest first). Distinct, chỉ lấy dòng Command:/&gt;.</summary>
    public static IReadOnlyList<string> RecentCommands(IReadOnlyList<string>? history, int max = 6)
    {
        var result = new List<string>();
        if (history == null || max <= 0) return result;
        // Walks newest first and stops once max names are collected.
        for (int i = history.Count - 1; i >= 0 && result.Count < max; i--)
        {
            var raw = (history[i] ?? "").Trim();
            // Skip output lines (echo, success messages)
            if (!raw.StartsWith("Command:", StringComparison.OrdinalIgnoreCase)
                && !raw.StartsWith("> ", StringComparison.Ordinal))
                continue;
            var body = Display(raw);
            var first = body.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (first.Length == 0) continue;
            // Only the first word counts. A leading apostrophe is stripped and the name
            // upper-cased, so "'zoom" and "ZOOM" are listed once.
            var name = first[0].TrimStart('\'').ToUpperInvariant();
            if (name.Length == 0) continue;
            if (result.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
            result.Add(name);
        }
        return result;
    }
}
