using System.Runtime.CompilerServices;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Standards;

/// <summary>
/// Hội thoại của lệnh <c>STANDARDS</c> (gắn/gỡ tệp chuẩn) và
/// <c>CHECKSTANDARDS</c> (soi bản vẽ theo các tệp đã gắn, rồi sửa theo số thứ tự).
/// </summary>
public static class StandardsWorkflow
{
    /// <summary>
    /// Lượt soát gần nhất của từng bản vẽ — cho phần sửa
    /// (<see cref="StandardsAuditor.Fix"/>), để số thứ tự trong prompt chính là
    /// chỗ nào bị đổi. Mất tham chiếu là GC tự dọn, không rò.
    /// </summary>
    private static readonly ConditionalWeakTable<ProjectDocument, List<StandardsFinding>> LanSoatGanNhat = new();

    /// <summary>Các tệp chuẩn đang gắn vào bản vẽ này (chỉ trong phiên).</summary>
    public static IReadOnlyList<string> Attached(ProjectDocument doc) =>
        ContentSessionStore.For(doc).StandardsFiles.ToList();

    /// <summary>Lượt soát gần nhất của bản vẽ này — rỗng nếu chưa chạy CHECKSTANDARDS.</summary>
    public static IReadOnlyList<StandardsFinding> LastFindings(ProjectDocument doc) =>
        LanSoatGanNhat.TryGetValue(doc, out var v) ? v : new List<StandardsFinding>();

    /// <summary>Báo bản vẽ đang gắn những tệp chuẩn nào.</summary>
    public static void Echo(CommandContext ctx)
    {
        var files = Attached(ctx.Document);
        if (files.Count == 0)
        {
            ctx.Msg("STANDARDS: bản vẽ chưa gắn tệp chuẩn nào.");
            ctx.Msg("STANDARDS: gõ đường dẫn tệp chuẩn để gắn, thêm dấu '-' ở đầu để gỡ.");
            return;
        }
        ctx.Msg($"STANDARDS: {files.Count} tệp chuẩn (chỉ trong phiên, không ghi vào bản vẽ).");
        // A missing file is still listed; it stays attached until detached.
        foreach (var f in files) ctx.Msg("  " + f + (File.Exists(f) ? "" : " — không tìm thấy"));
    }

    /// <summary>
    /// Nhập rỗng: báo danh sách; <c>-tệp</c>: gỡ tệp đó; còn lại: gắn tệp.
    /// </summary>
    public static CommandResult Handle(CommandContext ctx, string rawInput)
    {
        var input = (rawInput ?? "").Trim();
        if (input.Length == 0) { Echo(ctx); return CommandResult.Completed; }

        if (input[0] == '-')
            return Detach(ctx, input[1..]);

        return Attach(ctx, input);
    }

    public static CommandResult Attach(CommandContext ctx, string rawPath)
    {
        // Attach and Detach normalise the same way, so a path detaches with the same text it was
        // attached with.
        var path = SaveAsCommand.NormalizePath(rawPath ?? "");
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("STANDARDS: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }

        var list = ContentSessionStore.For(ctx.Document).StandardsFiles;
        // Duplicates are compared case-insensitively, so differing case does not attach the same
        // file twice.
        if (list.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
        {
            ctx.Msg("STANDARDS: '" + path + "' đã được gắn.");
            return CommandResult.Completed;
        }

        list.Add(path);
        ctx.Msg(File.Exists(path)
            ? $"STANDARDS: đã gắn {path} ({list.Count} tệp chuẩn)."
            : "STANDARDS: đã gắn " + path + " — chưa tìm thấy tệp, CHECKSTANDARDS sẽ báo lỗi đọc.");
        return CommandResult.Completed;
    }

    /// <summary>Gỡ một tệp đã gắn; so đường dẫn không phân biệt hoa thường.</summary>
    public static CommandResult Detach(CommandContext ctx, string rawPath)
    {
        var path = SaveAsCommand.NormalizePath(rawPath ?? "");
        var list = ContentSessionStore.For(ctx.Document).StandardsFiles;
        var idx = list.FindIndex(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
        {
            ctx.Msg("STANDARDS: không thấy '" + path + "' trong danh sách đang gắn.");
            return CommandResult.Continue;
        }
        list.RemoveAt(idx);
        ctx.Msg($"STANDARDS: đã gỡ {path} (còn {list.Count} tệp chuẩn).");
        return CommandResult.Completed;
    }

    public static CommandResult Check(CommandContext ctx)
    {
        var attached = Attached(ctx.Document);
        if (attached.Count == 0)
        {
            ctx.Msg("CHECKSTANDARDS: bản vẽ chưa gắn tệp chuẩn nào.");
            ctx.Msg("CHECKSTANDARDS: chạy STANDARDS rồi nhập đường dẫn tệp chuẩn trước.");
            // Clears old findings so a later number typed at the fix prompt cannot act on a
            // previous run.
            LanSoatGanNhat.Remove(ctx.Document);
            return CommandResult.Completed;
        }

        var findings = new List<StandardsFinding>();
        foreach (var path in attached)
        {
            if (!TryRead(ctx, path, out var content, out var error))
            {
                ctx.Msg("CHECKSTANDARDS: không đọc được " + path + " — " + error);
                // An unreadable file is reported and skipped; the other attached files are still
                // audited.
                continue;
            }
            var profile = StandardsProfile.Parse(content, path);
            foreach (var w in profile.ParseWarnings) ctx.Msg("CHECKSTANDARDS: " + path + " — " + w);
            if (profile.IsEmpty) ctx.Msg("CHECKSTANDARDS: " + path + " — tệp chuẩn không khai mục nào, bỏ qua.");
            else findings.AddRange(StandardsAuditor.Audit(ctx.Document, profile));
        }

        // ConditionalWeakTable.Add throws if the key exists, so the old entry is removed first.
        LanSoatGanNhat.Remove(ctx.Document);
        LanSoatGanNhat.Add(ctx.Document, findings);
        // Findings from all files are numbered in one list in attachment order; the number typed
        // at ApplyFix indexes this list.
        foreach (var line in StandardsAuditor.Report(findings, MoTaNguon(attached), 60))
            ctx.Msg(line);
        if (findings.Any(f => f.CanFix))
            ctx.Msg("CHECKSTANDARDS: gõ số thứ tự để sửa một chỗ, hoặc T để sửa hết (Ctrl+Z trả lại).");

        return CommandResult.Completed;
    }

    /// <summary>
    /// Sửa từ prompt: <c>n</c> sửa đúng mục n, <c>T</c> sửa hết. Chạy trên lượt
    /// soát của lần <c>CHECKSTANDARDS</c> gần nhất.
    /// </summary>
    public static CommandResult ApplyFix(CommandContext ctx, string rawInput)
    {
        var input = (rawInput ?? "").Trim();
        var findings = LastFindings(ctx.Document);
        if (findings.Count == 0)
        {
            ctx.Msg("CHECKSTANDARDS: chưa có lượt soát nào để sửa — chạy CHECKSTANDARDS trước.");
            return CommandResult.Continue;
        }
        // Empty input ends the prompt without fixing anything; findings stay stored for a later
        // call.
        if (input.Length == 0) return CommandResult.Completed;

        // Upper-casing first makes "t", "all" and "tấtcả" match too.
        if (input.ToUpperInvariant() is "T" or "TATCA" or "TẤTCẢ" or "A" or "ALL")
        {
            var soMuc = StandardsAuditor.Fix(ctx.Document, ctx.Undo, findings, "CHECKSTANDARDS", ctx.Redraw);
            ctx.Msg(soMuc == 0
                ? "CHECKSTANDARDS: không có chỗ nào tự sửa được."
                : $"CHECKSTANDARDS: đã sửa {soMuc} chỗ — một lần Ctrl+Z trả lại hết.");
            // Findings are not re-audited after a fix; the stored list is reused as is, so fixed
            // entries stay in it.
            if (soMuc > 0) ConSotLai(ctx, findings);
            return CommandResult.Completed;
        }

        if (!int.TryParse(input, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ||
            n < 1 || n > findings.Count)
        {
            ctx.Msg($"CHECKSTANDARDS: nhập số từ 1 đến {findings.Count}, hoặc T để sửa hết.");
            return CommandResult.Continue;
        }
        var finding = findings[n - 1];
        if (!finding.CanFix)
        {
            ctx.Msg($"CHECKSTANDARDS: mục {n} phải sửa tay — {finding.Suggestion}");
            return CommandResult.Continue;
        }
        // A single fix is not removed from the stored list, so the same number can be applied
        // again.
        StandardsAuditor.Fix(ctx.Document, ctx.Undo, new[] { finding }, "CHECKSTANDARDS", ctx.Redraw);
        ctx.Msg($"CHECKSTANDARDS: đã sửa mục {n} — {finding.Suggestion}");
        return CommandResult.Completed;
    }

    /// <summary>
    /// <see cref="StandardsAuditor.Fix"/> bỏ qua mục phải sửa tay, nên còn sót thì
    /// báo số chỗ còn lại và khuôn ánh xạ LAYTRANS nếu có.
    /// </summary>
    private static void ConSotLai(CommandContext ctx, IReadOnlyList<StandardsFinding> findings)
    {
        var sot = findings.Where(f => !f.CanFix).ToList();
        if (sot.Count == 0) return;
        ctx.Msg($"CHECKSTANDARDS: còn {sot.Count} chỗ phải sửa tay.");
        // An empty template means nothing fit a LAYTRANS mapping, and the hint is skipped.
        var khuon = StandardsAuditor.LayTransTemplate(findings);
        if (khuon.Length > 0)
            ctx.Msg("CHECKSTANDARDS: điền đích rồi chạy LAYTRANS với ánh xạ " + khuon);
    }

    /// <summary>
    /// Any exception while reading is turned into an error message; content is left empty on
    /// failure.
    /// </summary>
    public static bool TryRead(CommandContext ctx, string path, out string content, out string error)
    {
        content = "";
        error = "";
        try
        {
            // Đọc qua ImportTextFile nếu có, còn không thì đọc thẳng tệp.
            content = ctx.ImportTextFile is not null
                ? ctx.ImportTextFile(path)
                : File.ReadAllText(path);
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// One file is shown by its path; several are shown as a count, e.g. "3 tệp chuẩn".
    /// </summary>
    private static string MoTaNguon(IReadOnlyList<string> files) =>
        files.Count == 1 ? files[0] : $"{files.Count} tệp chuẩn";
}
