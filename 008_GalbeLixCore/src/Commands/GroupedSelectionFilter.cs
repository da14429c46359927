using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILTER có ngoặc: mỗi nhóm giữa ngoặc là một bộ AND; từ khoá VA/AND hoặc HOAC/OR ghép các
/// nhóm — cả lần nhập chỉ dùng một kiểu. Tiêu chí cách nhau bằng dấu cách bên trong một nhóm
/// vẫn là AND. Entity chỉ vào tập chọn khi khớp mọi nhóm (VA) hoặc ít nhất một nhóm (HOAC).
/// </summary>
public sealed class GroupedSelectionFilter
{
    public List<SelectionFilterSet> Groups { get; } = new();

    /// <summary>Ghép giữa các nhóm — VA nếu nhập VA/AND, HOAC nếu nhập HOAC/OR (không trộn).</summary>
    public SelectionFilterCombine Combine { get; set; }

    /// <summary>Dấu hiệu cần rẽ sang đường có ngoặc: có ngoặc mở hoặc ngoặc đóng.</summary>
    public static bool HasGroup(string? input)
        => input is not null && (input.Contains('(') || input.Contains(')'));

    public bool Matches(Entity entity, ProjectDocument doc)
    {
        // An expression with no groups matches every entity. TryParse never builds one, because it
        // fails when there are no groups.
        if (Groups.Count == 0)
            return true;
        return Combine == SelectionFilterCombine.Or
            ? Groups.Any(g => g.Matches(entity, doc))
            : Groups.All(g => g.Matches(entity, doc));
    }

    public string Describe()
        => Groups.Count == 0
            ? "mọi đối tượng"
            : Groups.Count == 1
                ? Groups[0].Describe()
                : string.Join(Combine == SelectionFilterCombine.Or ? " HOAC " : " VA ",
                    Groups.Select(g => "(" + g.Describe() + ")"));

    /// <summary>Xoá chọn hiện tại rồi chọn mọi chủ thể khớp biểu thức, trong phạm vi được cho.</summary>
    public static int Select(ProjectDocument doc, GroupedSelectionFilter expr, SelectionFilterScope scope)
    {
        // The candidates are copied before ClearSelection. For CurrentSelection this is required,
        // since clearing first would leave an empty list to filter.
        var candidates = scope == SelectionFilterScope.CurrentSelection
            ? doc.SelectedEntitiesIncludingLocked().ToList()
            : doc.ActiveEntities.ToList();

        // Locked entities are taken as candidates, but IsSelectable still decides whether they can
        // be reselected.
        doc.ClearSelection();
        int count = 0;
        foreach (var entity in candidates)
        {
            if (!SelectionFilterEngine.IsSelectable(doc, entity))
                continue;
            if (!expr.Matches(entity, doc))
                continue;

            entity.IsSelected = true;
            count++;
        }
        return count;
    }

    /// <returns>false + <paramref name="error"/> khi gõ sai cú pháp, sai ngoặc hoặc điều kiện không hợp lệ.</returns>
    public static bool TryParse(string input, ProjectDocument doc, string commandName,
        out GroupedSelectionFilter expr, out SelectionFilterScope scope, out string? error)
    {
        expr = new GroupedSelectionFilter();
        scope = SelectionFilterScope.Drawing;
        error = null;

        // Ngoặc viết dính chữ vẫn hiểu: "(TYPE=WALL" vẫn là một điều kiện có ngoặc mở đầu.
        string spaced = (input ?? "").Replace("(", " ( ", StringComparison.Ordinal)
            .Replace(")", " ) ", StringComparison.Ordinal);
        string[] tokens = spaced.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var groupTexts = new List<string>();  // mỗi nhóm một chuỗi điều kiện → SelectionFilterSet
        var runTokens = new List<string>();   // token điều kiện của nhóm đang dựng dở
        var scopeTokens = new List<string>();
        bool inGroup = false;
        bool? tinhLanXuat = null;             // true HOAC, false VA — khoá theo từ ghép gõ đầu tiên

        foreach (string t in tokens)
        {
            if (t == "(")
            {
                // Only one level of nesting is allowed, so a second "(" inside a group is a syntax
                // error.
                if (inGroup)
                {
                    error = $"{commandName}: ngoặc lồng trong ngoặc chưa dùng được — chỉ một cấp ngoặc.";
                    return false;
                }
                // Flat criteria typed before "(" are closed into a group of their own. "LAYER=X
                // (TYPE=A)" therefore gives two groups.
                FlushRun(groupTexts, runTokens);
                inGroup = true;
                continue;
            }
            if (t == ")")
            {
                if (!inGroup)
                {
                    error = $"{commandName}: thừa một ngoặc đóng.";
                    return false;
                }
                if (runTokens.Count == 0)
                {
                    error = $"{commandName}: cặp ngoặc rỗng, chưa có điều kiện nào bên trong.";
                    return false;
                }
                FlushRun(groupTexts, runTokens);
                inGroup = false;
                continue;
            }

            // Inside brackets everything is a criterion, including VA, HOAC and SCOPE=. These are
            // passed to the set parser as they are.
            if (inGroup)
            {
                runTokens.Add(t);
                continue;
            }

            if (TryLiTuGhep(t, out bool laHoac))
            {
                // The first joining word fixes the mode, so "A VA B HOAC C" fails. With no joining
                // word at all the mode defaults to AND.
                if (tinhLanXuat.HasValue && tinhLanXuat.Value != laHoac)
                {
                    error = $"{commandName}: một lần lọc chỉ dùng VA hoặc HOAC, không trộn cả hai.";
                    return false;
                }
                tinhLanXuat = laHoac;
                FlushRun(groupTexts, runTokens);
                continue;
            }
            if (LaTokenPhamVi(t))
            {
                // SCOPE= typed outside brackets is moved to the first group. Any group that
                // resolves to CurrentSelection makes the whole expression use that scope.
                scopeTokens.Add(t); // đi cùng nhóm đầu
                continue;
            }

            runTokens.Add(t); // điều kiện phẳng thường, AND với các điều kiện cùng nhóm
        }

        if (inGroup)
        {
            error = $"{commandName}: thiếu một ngoặc đóng.";
            return false;
        }
        FlushRun(groupTexts, runTokens);

        if (groupTexts.Count == 0)
        {
            error = $"{commandName}: chưa có điều kiện nào — gõ dạng KHÓA=GIÁ TRỊ.";
            return false;
        }

        // The scope tokens are prepended so the first group's parser reads them as its scope; they
        // are not treated as criteria.
        if (scopeTokens.Count > 0)
            groupTexts[0] = string.Join(' ', scopeTokens) + " " + groupTexts[0];

        foreach (string groupText in groupTexts)
        {
            // A parse error in any group fails the whole expression. That group's message is
            // returned through error.
            if (!SelectionFilterParser.TryParse(groupText, doc, commandName,
                    out var set, out var groupScope, out error))
                return false;
            if (groupScope == SelectionFilterScope.CurrentSelection)
                scope = SelectionFilterScope.CurrentSelection;
            expr.Groups.Add(set);
        }

        // With no joining word at all, as in "(A) (B)", the groups are combined with AND.
        expr.Combine = tinhLanXuat == true ? SelectionFilterCombine.Or : SelectionFilterCombine.And;
        return true;
    }

    private static void FlushRun(List<string> groupTexts, List<string> run)
    {
        if (run.Count == 0)
            return;
        groupTexts.Add(string.Join(' ', run));
        run.Clear();
    }

    /// <summary>Từ khoá ghép và tính của nó — VA/AND là AND, HOAC/OR là OR.</summary>
    private static bool TryLiTuGhep(string token, out bool laHoac)
    {
        switch (token.Trim().ToUpperInvariant())
        {
            // "&" and "|" only count when they stand alone as tokens; "A&B" stays a single
            // criterion.
            case "VA" or "AND" or "&":
                laHoac = false;
                return true;
            case "HOAC" or "OR" or "|":
                laHoac = true;
                return true;
            default:
                laHoac = false;
                return false;
        }
    }

    /// <summary>true cho token phạm vi (SCOPE=... / PHAMVI=...) — thuộc về nhóm đầu.</summary>
    private static bool LaTokenPhamVi(string token)
    {
        int eq = token.IndexOf('=');
        // A token starting with "=" or with no "=" is never a scope token.
        if (eq <= 0)
            return false;
        string key = token[..eq].Trim();
        return string.Equals(key, "SCOPE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "PHAMVI", StringComparison.OrdinalIgnoreCase);
    }
}
