/*
 * Runs the FILTER prompt. Each text entry is split on whitespace, and the control keywords for
 * listing, saving, using and deleting named filters are taken out first. The remaining criteria go
 * to the flat parser, or to GroupedSelectionFilter when the entry contains a parenthesis. Two
 * fields remember the last flat filter applied, so a later bare LUU=name can store it. A
 * multi-group filter cannot be stored, so it clears that memory and sets a flag that explains why.
 * Static helpers also offer a simpler TYPE/LAYER path that selects directly without the prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILTER (quick select):
///   tiêu chí TYPE + LAYER + COLOR + LTYPE + LWEIGHT + PROP; nhiều tiêu chí trong một nhóm là AND;
///   ngoặc tròn gom nhóm, các nhóm ghép bằng VA (thoả tất cả) hoặc HOAC (thoả một trong số đó);
///   lưu bộ lọc đặt tên (LUU=ten), dùng lại (DUNG=ten), xoá (XOA=ten), liệt kê (DS);
///   áp lên bản vẽ hoặc selection hiện tại.
/// Nhập theo đường PROMPT.
/// </summary>
public sealed class FilterCommand : CadCommandBase
{
    /// <summary>
    /// Read only by SaveLastApplied. It is null after Start, after a multi-group apply, and before
    /// any successful apply.
    /// </summary>
    private SelectionFilterSet? _vuaApDung; // bộ lọc lần nhập gần nhất (để LUU=ten)
    /// <summary>
    /// Set only by a multi-group apply, so that a later bare LUU=name reports the grouping limit
    /// instead of "nothing filtered yet".
    /// </summary>
    private bool _lanCuoiCoNhom;            // lần nhập gần nhất có nhiều nhóm ngoặc

    /// <summary>
    /// Shown when a name accompanies a multi-group entry, and when saving right after one.
    /// </summary>
    private const string ChuaLuuDuocNhom =
        "FILTER: chưa lưu được bộ lọc có ngoặc — kho bộ lọc của bản vẽ mới giữ được một nhóm phẳng. "
        + "Bỏ ngoặc rồi lưu, hoặc lưu từng nhóm thành hai bộ lọc riêng.";

    public override string Name => "FILTER";

    public override void Start(CommandContext ctx)
    {
        // Resetting here keeps a bare LUU=name in a new run from storing a filter applied in an
        // earlier run of this instance.
        _vuaApDung = null;
        _lanCuoiCoNhom = false;
        Prompt =
            "Tiêu chí [TYPE= LAYER= COLOR= LTYPE= LWEIGHT= PROP=, ghép VA/HOAC, ngoặc để gom nhóm] "
            + "hoặc [DS/LUU=tên/DUNG=tên/XOA=tên]:";
        ctx.Msg("FILTER — lọc chọn theo nhiều điều kiện; VA = thoả tất cả, HOAC = thoả một trong số đó; "
            + "ngoặc tròn gom nhóm, ví dụ (TYPE=WALL HOAC TYPE=COLUMN) VA LAYER=TRUC-A");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // An empty entry keeps the prompt open rather than cancelling; only OnEnter cancels.
        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg("FILTER: nhập điều kiện dạng KHÓA=GIÁ TRỊ, hoặc DS để xem bộ lọc đã lưu.");
            return CommandResult.Continue;
        }

        // ── Tách từ khoá điều khiển (DS/LUU/DUNG/XOA) ra khỏi các điều kiện ────────────────
        string[] tokens = input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? tenLuu = null, tenDung = null, tenXoa = null;
        bool yeuCauDanhSach = false;
        var conLai = new List<string>();
        foreach (string t in tokens)
        {
            // DS or ? anywhere in the entry turns on listing, whatever its position.
            if (t.Equals("DS", StringComparison.OrdinalIgnoreCase) || t == "?") { yeuCauDanhSach = true; continue; }
            int eq = t.IndexOf('=');
            // Requiring eq > 0 means a token like "=X" is not a keyword and is passed on as a
            // criterion.
            if (eq > 0)
            {
                string key = t[..eq].Trim().ToUpperInvariant();
                string value = t[(eq + 1)..].Trim();
                // Only the name keywords insist on a value here; other keys with an empty value
                // are left for the criteria parser to reject.
                bool canTen = key is "LUU" or "SAVE" or "DUNG" or "USE" or "GOI" or "XOA" or "DEL";
                if (canTen && value.Length == 0)
                {
                    ctx.Msg($"FILTER: '{key}=' cần một tên bộ lọc.");
                    return CommandResult.Continue;
                }
                // A repeated keyword overwrites the earlier one, so "LUU=a LUU=b" saves under b.
                // Any other key falls out of the switch and is kept as a criterion.
                switch (key)
                {
                    case "LUU" or "SAVE":
                        tenLuu = value; continue;
                    case "DUNG" or "USE" or "GOI":
                        tenDung = value; continue;
                    case "XOA" or "DEL":
                        tenXoa = value; continue;
                }
            }
            // Criteria keep their typed order, and unknown tokens are kept too so the parser can
            // report them.
            conLai.Add(t);
        }

        // ── Xoá bộ lọc đã lưu ────────────────────────────────────────────────────────────────
        if (tenXoa is not null)
        {
            // Precedence is delete, then list, then use, then save-last, then apply. Once a delete
            // is requested, every other token in the entry, criteria included, is ignored.
            ctx.Msg(ctx.Document.SelectionFilters.Remove(tenXoa)
                ? $"FILTER: đã xoá bộ lọc '{tenXoa}'."
                : $"FILTER: không có bộ lọc tên '{tenXoa}'.");
            return CommandResult.Continue;
        }

        // ── Liệt kê bộ lọc đã lưu ────────────────────────────────────────────────────────────
        if (yeuCauDanhSach)
        {
            // Listing returns before any DUNG, LUU or criteria in the same entry are looked at.
            ListSaved(ctx);
            return CommandResult.Continue;
        }

        // ── Gọi lại bộ lọc đã đặt tên → áp lên bản vẽ ────────────────────────────────────────
        if (tenDung is not null)
            return UseSaved(tenDung, conLai, ctx);

        // Không còn điều kiện gõ tay: có LUU= thì lưu lần lọc gần nhất, không thì bỏ qua lời gọi rỗng.
        if (conLai.Count == 0)
            return SaveLastApplied(tenLuu, ctx);

        // Rejoining with single spaces drops the control tokens. The parsers therefore see only
        // criteria, with normalized spacing.
        string expr = string.Join(' ', conLai);

        // ── Có ngoặc → đường biểu thức gom nhóm ──────────────────────────────────────────────
        if (GroupedSelectionFilter.HasGroup(expr))
            return ApplyCoNhom(expr, tenLuu, ctx);

        // ── Đường phẳng: không có ngoặc ──────────────────────────────────────────────────────
        return ApplyPhang(expr, tenLuu, ctx);
    }

    /// <summary>
    /// Parses, optionally saves, records the set as the last one applied, then selects. A parse
    /// failure leaves the selection and the remembered filter unchanged.
    /// </summary>
    private CommandResult ApplyPhang(string expr, string? tenLuu, CommandContext ctx)
    {
        if (!SelectionFilterParser.TryParse(expr, ctx.Document, Name, out var set, out var scope, out string? loi))
        {
            // The parser may fail without giving a message, so a generic one is used.
            ctx.Msg(loi ?? "FILTER: tiêu chí không hợp lệ.");
            return CommandResult.Continue;
        }

        if (tenLuu is not null)
        {
            // Saving happens before selecting, so the filter is stored even if it matches nothing.
            ctx.Document.SelectionFilters.Save(tenLuu, set);
            ctx.Msg($"FILTER: đã lưu bộ lọc '{tenLuu}' ({set.Describe()}).");
        }

        _vuaApDung = set;
        _lanCuoiCoNhom = false;
        return ApplyFilterSet(ctx, set, scope);
    }

    /// <summary>
    /// Multi-group expressions can only be applied, while a single group is treated exactly like a
    /// flat filter.
    /// </summary>
    private CommandResult ApplyCoNhom(string expr, string? tenLuu, CommandContext ctx)
    {
        if (!GroupedSelectionFilter.TryParse(expr, ctx.Document, Name, out var grouped, out var scope, out string? loi))
        {
            ctx.Msg(loi ?? "FILTER: tiêu chí không hợp lệ.");
            return CommandResult.Continue;
        }

        // Một nhóm khi lưu sẽ hạ về bộ lọc phẳng đã có trong kho.
        if (grouped.Groups.Count == 1)
        {
            // For example, "(TYPE=WALL LAYER=A)" yields one group, so the parentheses are
            // redundant and the set can be saved and remembered.
            var duy = grouped.Groups[0];
            if (tenLuu is not null)
            {
                ctx.Document.SelectionFilters.Save(tenLuu, duy);
                ctx.Msg($"FILTER: đã lưu bộ lọc '{tenLuu}' ({duy.Describe()}).");
            }
            _vuaApDung = duy;
            _lanCuoiCoNhom = false;
            return ApplyFilterSet(ctx, duy, scope);
        }

        // When a name is given, a multi-group entry is refused as a whole: nothing is selected and
        // the remembered filter stays as it was.
        if (tenLuu is not null)
        {
            ctx.Msg(ChuaLuuDuocNhom);
            return CommandResult.Continue;
        }

        // Clearing the set while raising the flag makes a later bare LUU=name answer with
        // ChuaLuuDuocNhom.
        _vuaApDung = null;
        _lanCuoiCoNhom = true;
        return ApplyGrouped(ctx, grouped, scope);
    }

    /// <summary>
    /// Pressing Enter with no text ends the command as cancelled.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Cancelled; // FILTER cần điều kiện

    // ── Quản lý bộ lọc đã lưu ────────────────────────────────────────────────────────────────

    private void ListSaved(CommandContext ctx)
    {
        // Names appear in whatever order the document's filter store returns them.
        var ten = ctx.Document.SelectionFilters.Names().ToList();
        ctx.Msg(ten.Count == 0
            ? "FILTER: chưa lưu bộ lọc nào (gõ LUU=tên kèm điều kiện để lưu)."
            : "FILTER: bộ lọc đã lưu — " + string.Join(", ", ten) + ".");
    }

    private CommandResult UseSaved(string ten, List<string> dieuKien, CommandContext ctx)
    {
        // A saved filter is not combined with typed criteria, so any extra criterion rejects the
        // whole entry.
        if (dieuKien.Count > 0)
        {
            ctx.Msg("FILTER: 'DUNG=tên' đi một mình, không kèm điều kiện gõ tay.");
            return CommandResult.Continue;
        }
        if (!ctx.Document.SelectionFilters.TryGet(ten, out var set))
        {
            ctx.Msg($"FILTER: không có bộ lọc tên '{ten}'. Gõ DS để xem danh sách.");
            return CommandResult.Continue;
        }

        _vuaApDung = set;
        _lanCuoiCoNhom = false;
        // The store keeps only the set and no scope, so a recalled filter always runs over the
        // whole drawing.
        return ApplyFilterSet(ctx, set, SelectionFilterScope.Drawing);
    }

    private CommandResult SaveLastApplied(string? tenLuu, CommandContext ctx)
    {
        if (tenLuu is null)
        {
            ctx.Msg("FILTER: nhập điều kiện dạng KHÓA=GIÁ TRỊ, hoặc DS để xem bộ lọc đã lưu.");
            return CommandResult.Continue;
        }
        // This happens when nothing has been applied this run, or when the last apply was
        // multi-group; the flag picks the message.
        if (_vuaApDung is null)
        {
            ctx.Msg(_lanCuoiCoNhom
                ? ChuaLuuDuocNhom
                : "FILTER: chưa lọc lần nào nên không có gì để lưu — gõ LUU=tên kèm điều kiện.");
            return CommandResult.Continue;
        }

        // Saving here does not reselect; the selection from the earlier apply stays as it is.
        ctx.Document.SelectionFilters.Save(tenLuu, _vuaApDung);
        ctx.Msg($"FILTER: đã lưu bộ lọc '{tenLuu}' ({_vuaApDung.Describe()}).");
        return CommandResult.Continue;
    }

    // ── Chọn thẳng không qua prompt ──────────────────────────────────────────────────────────

    /// <summary>Parse <c>TYPE=LINE LAYER=TRUC</c>; các token cách nhau bằng dấu cách.</summary>
    public static bool TryParseCriteria(string input, ProjectDocument doc,
        out FilterCriteria criteria, out string? error)
    {
        // On failure, criteria stays default, meaning both fields are null.
        criteria = default;
        error = null;
        QSelectEntityKind? typeKind = null;
        Guid? layerId = null;

        string[] tokens = input.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            error = "FILTER: nhập TYPE=... và/hoặc LAYER=...";
            return false;
        }

        foreach (string token in tokens)
        {
            int eq = token.IndexOf('=');
            // This rejects a token with no key (=LINE) or no value (TYPE=).
            if (eq <= 0 || eq == token.Length - 1)
            {
                error = $"FILTER: token không hợp lệ '{token}' (dùng KEY=VALUE).";
                return false;
            }

            string key = token[..eq].Trim().ToUpperInvariant();
            string value = token[(eq + 1)..].Trim();
            if (string.IsNullOrEmpty(value))
            {
                error = $"FILTER: thiếu giá trị cho '{key}'.";
                return false;
            }

            // A repeated key keeps the last value, so "TYPE=LINE TYPE=ARC" filters on ARC.
            switch (key)
            {
                case "TYPE" or "T":
                    // ALL is refused because a type criterion must narrow the match.
                    if (!QSelectCommand.TryParseEntityKind(value, out var kind) || kind == QSelectEntityKind.All)
                    {
                        error = "FILTER: TYPE dùng LINE, PLINE, CIRCLE, ARC, TEXT, INSERT, HATCH (không ALL).";
                        return false;
                    }
                    typeKind = kind;
                    break;

                case "LAYER" or "LA" or "L":
                    // Layer names match case-insensitively, and the first layer found wins.
                    var layer = doc.Layers.FirstOrDefault(l =>
                        string.Equals(l.Name, value, StringComparison.OrdinalIgnoreCase));
                    if (layer is null)
                    {
                        error = $"FILTER: không thấy layer '{value}'.";
                        return false;
                    }
                    layerId = layer.Id;
                    break;

                default:
                    error = $"FILTER: khóa không hỗ trợ '{key}' (TYPE, LAYER).";
                    return false;
            }
        }

        if (typeKind is null && layerId is null)
        {
            error = "FILTER: nhập TYPE=... và/hoặc LAYER=...";
            return false;
        }

        criteria = new FilterCriteria(typeKind, layerId);
        return true;
    }

    /// <summary>true nếu entity khớp TẤT CẢ tiêu chí (AND).</summary>
    public static bool MatchesEntity(Entity entity, FilterCriteria criteria)
    {
        // A null field places no constraint on that property, and the set fields are ANDed
        // together.
        if (criteria.TypeKind is not null)
        {
            if (!QSelectCommand.MatchesEntityType(entity, criteria.TypeKind.Value))
                return false;
        }
        if (criteria.LayerId is { } lid && entity.LayerId != lid)
            return false;
        return true;
    }

    /// <summary>Xoá chọn hiện tại rồi chọn mọi entity khớp (chỉ entity chọn được).</summary>
    public static int SelectMatching(ProjectDocument doc, FilterCriteria criteria)
    {
        // Clearing first means previously selected entities that do not match end up deselected,
        // and the count covers only the new selection.
        doc.ClearSelection();
        int count = 0;
        foreach (var entity in doc.ActiveEntities)
        {
            // Entities the engine reports as not selectable are skipped and stay deselected even
            // when they match.
            if (!SelectionFilterEngine.IsSelectable(doc, entity))
                continue;
            if (!MatchesEntity(entity, criteria))
                continue;

            entity.IsSelected = true;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Gives, for example, "TYPE=LINE, LAYER=TRUC", using the enum name in upper case. A layer id
    /// with no matching layer is shown as "?".
    /// </summary>
    public static string DescribeCriteria(FilterCriteria criteria, ProjectDocument doc)
    {
        var parts = new List<string>();
        if (criteria.TypeKind is not null)
            parts.Add($"TYPE={criteria.TypeKind.Value.ToString().ToUpperInvariant()}");
        if (criteria.LayerId is { } lid)
        {
            string name = doc.Layers.FirstOrDefault(l => l.Id == lid)?.Name ?? "?";
            parts.Add($"LAYER={name}");
        }
        return string.Join(", ", parts);
    }

    /// <summary>Chọn theo tiêu chí rồi báo số đối tượng đã chọn.</summary>
    public static CommandResult ApplyFilter(CommandContext ctx, FilterCriteria criteria)
    {
        // Selection happens before the description is built, and the redraw after both shows the
        // new highlight.
        int count = SelectMatching(ctx.Document, criteria);
        string desc = DescribeCriteria(criteria, ctx.Document);
        ctx.Msg($"FILTER: {count} đối tượng ({desc}).");
        ctx.Redraw();
        // Returning Completed ends the command after a single successful apply.
        return CommandResult.Completed;
    }

    /// <summary>Áp bộ lọc phẳng lên một phạm vi chọn.</summary>
    public static CommandResult ApplyFilterSet(CommandContext ctx, SelectionFilterSet set, SelectionFilterScope scope)
    {
        // The scope decides whether candidates are drawn from the whole drawing or only from the
        // current selection.
        int count = SelectionFilterEngine.Select(ctx.Document, set, scope);
        ctx.Msg($"FILTER: {count} đối tượng ({set.Describe()}, {SelectionFilterEngine.DescribeScope(scope)}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Áp bộ lọc có ngoặc — các tiêu chí bên trong một nhóm vẫn là AND.</summary>
    public static CommandResult ApplyGrouped(CommandContext ctx, GroupedSelectionFilter expr, SelectionFilterScope scope)
    {
        // Within a group the criteria are ANDed, and Combine decides how the groups join.
        int count = GroupedSelectionFilter.Select(ctx.Document, expr, scope);
        ctx.Msg($"FILTER: {count} đối tượng ({expr.Describe()}, {SelectionFilterEngine.DescribeScope(scope)}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A null TypeKind or LayerId means that property is not filtered.
    /// </summary>
    public readonly record struct FilterCriteria(QSelectEntityKind? TypeKind, Guid? LayerId);
}
