/*
 * Three typed commands share a path cleaner and a capped warning printer. HPLOAD reads text
 * through the host's ImportTextFile hook, or straight from disk when there is none, hands it to
 * HatchPatternGeometry.LoadUserPatterns and reports what was added, replaced or warned about.
 * HPCAT only prints the built-in and file-loaded catalogs in sorted order. HPSAVE turns the
 * catalog into text with ExportCatalogText, leaving out built-ins when the input starts with the
 * RIENG keyword, and writes it through the host's ExportTextFile hook or to disk. In HPLOAD and
 * HPSAVE a blank path returns Continue so the prompt stays open, while Enter or a read or write
 * failure ends the command.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Nạp / liệt kê / xuất tệp mẫu tô (<c>.mauto</c>).
/// </summary>
public static class HatchPatternFileCommands
{
    /// <summary>
    /// Most warning lines printed per command; any further warnings are summed up in one extra
    /// line.
    /// </summary>
    internal const int MaxWarningsShown = 15;

    public static void Register(CommandEngine engine)
    {
        // Each command answers to two names, and the factory builds a new instance for each call.
        engine.RegisterMany(new[] { "HPLOAD", "NAPMAU" }, () => new HatchPatternLoadCommand());
        engine.RegisterMany(new[] { "HPCAT", "DSMAU" }, () => new HatchPatternListCommand());
        engine.RegisterMany(new[] { "HPSAVE", "XUATMAU" }, () => new HatchPatternSaveCommand());
    }

    internal static string ChuanHoaDuongDan(string raw)
    {
        // A null input becomes empty, so callers only need to check Length.
        var p = (raw ?? "").Trim();
        // Trims, strips one pair of surrounding double quotes and trims again, so `  " C:\a
        // b.mauto" ` gives `C:\a b.mauto`. A lone `"` is shorter than 2 and is returned unchanged.
        return p.Length >= 2 && p[0] == '"' && p[^1] == '"' ? p[1..^1].Trim() : p;
    }

    internal static void InCanhBao(CommandContext ctx, string tenLenh, IReadOnlyList<HatchPatternFileWarning> canhBao)
    {
        if (canhBao.Count == 0) return;
        // For example, 40 warnings print 15 lines and then one line saying 25 more were not
        // printed.
        int hien = Math.Min(canhBao.Count, MaxWarningsShown);
        for (int i = 0; i < hien; i++)
        {
            var w = canhBao[i];
            // Warnings with Line of 0 or less carry no line number and are printed without one.
            ctx.Msg(w.Line > 0 ? $"{tenLenh}: dòng {w.Line} — {w.Message}" : $"{tenLenh}: {w.Message}");
        }

        // Vượt trần in là có mất thật — một tệp mẫu dày có thể vài trăm dòng; nuốt cả vẫn là cắt xén.
        if (canhBao.Count > hien)
            ctx.Msg($"{tenLenh}: còn {canhBao.Count - hien} cảnh báo nữa chưa in.");
    }
}

/// <summary>
/// HPLOAD — mở một tệp mẫu tô (<c>.mauto</c>), đưa mẫu vào danh mục.
/// </summary>
public sealed class HatchPatternLoadCommand : CadCommandBase
{
    public override string Name => "HPLOAD";

    public override void Start(CommandContext ctx)
    {
        // Free text lets a whole path that contains spaces reach OnText as a single string.
        ExpectsFreeText = true;
        Prompt = "Đường dẫn tệp mẫu tô (.mauto):";
        ctx.Msg($"HPLOAD — nạp mẫu tô tự soạn. Danh mục đang có {HatchPatternGeometry.UserDefinitions.Count} mẫu từ tệp.");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => Nap(ctx, text);

    /// <summary>
    /// Enter ends the command instead of prompting again, because there is no default path.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("HPLOAD: cần đường dẫn tệp — không có mặc định nào để dùng.");
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPLOAD: đã huỷ, danh mục giữ nguyên.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Being public and static, this can run without the prompt, for example from a script or a
    /// test.
    /// </summary>
    public static CommandResult Nap(CommandContext ctx, string rawPath)
    {
        var duongDan = HatchPatternFileCommands.ChuanHoaDuongDan(rawPath);
        if (duongDan.Length == 0) { ctx.Msg("HPLOAD: nhập đường dẫn tệp."); return CommandResult.Continue; }

        string noiDung;
        // The host hook takes priority over File.ReadAllText, and any exception from either is
        // reported and ends the command.
        try { noiDung = ctx.ImportTextFile != null ? ctx.ImportTextFile(duongDan) : File.ReadAllText(duongDan); }
        catch (Exception ex) { ctx.Msg($"HPLOAD: không đọc được {duongDan} — {ex.Message}"); return CommandResult.Completed; }

        var load = HatchPatternGeometry.LoadUserPatterns(noiDung);
        if (load.Added.Count > 0)
            ctx.Msg($"HPLOAD: đã nạp {load.Added.Count} mẫu mới — {string.Join(", ", load.Added)}.");
        if (load.Replaced.Count > 0)
            ctx.Msg($"HPLOAD: đã thay {load.Replaced.Count} mẫu nạp trước đó — {string.Join(", ", load.Replaced)}.");
        HatchPatternFileCommands.InCanhBao(ctx, "HPLOAD", load.Warnings);
        // A redraw happens only when the catalog actually changed.
        if (load.Added.Count == 0 && load.Replaced.Count == 0)
            ctx.Msg($"HPLOAD: {duongDan} không đưa được mẫu nào vào danh mục.");
        else
            ctx.Redraw();

        return CommandResult.Completed;
    }
}

/// <summary>HPCAT — liệt kê cả mẫu dựng sẵn lẫn mẫu nạp từ tệp, kèm Material của từng mẫu.</summary>
public sealed class HatchPatternListCommand : CadCommandBase
{
    public override string Name => "HPCAT";

    /// <summary>
    /// Needs no input: everything runs in Start, and the command then releases itself.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        int soSan = 0, soTep = 0;
        ctx.Msg("HPCAT — danh mục mẫu tô hiện có:");

        // OrderBy ở đây chỉ giúp đọc, không tham gia tra.
        foreach (var kv in HatchPatternGeometry.Definitions.OrderBy(k => k.Key, StringComparer.Ordinal))
        { soSan++; ctx.Msg($"  {kv.Key,-12} {kv.Value.Material}  [dựng sẵn]"); }

        foreach (var kv in HatchPatternGeometry.UserDefinitions.OrderBy(k => k.Key, StringComparer.Ordinal))
        { soTep++; ctx.Msg($"  {kv.Key,-12} {kv.Value.Material}  [từ tệp]"); }

        ctx.Msg($"HPCAT: {soSan} mẫu dựng sẵn, {soTep} mẫu từ tệp.");
        ctx.Msg("HPCAT: SOLID và GRADIENT là chế độ tô đặc / tô chuyển màu, không phải mẫu nét nên không có trong bảng này.");
        ctx.Commands?.ReleaseActive();
    }
}

/// <summary>
/// HPSAVE — xuất danh mục hiện có ra tệp <c>.mauto</c>. Mặc định ghi cả mẫu dựng sẵn lẫn mẫu nạp từ tệp;
/// cú pháp "RIENG &lt;đường&gt;" chỉ xuất mẫu nạp từ tệp.
/// </summary>
public sealed class HatchPatternSaveCommand : CadCommandBase
{
    /// <summary>
    /// Matched case-insensitively and only when followed by one space, so "RIENG" on its own is
    /// taken as a path.
    /// </summary>
    public const string ChiRieng = "RIENG";

    public override string Name => "HPSAVE";

    public override void Start(CommandContext ctx)
    {
        ExpectsFreeText = true;
        Prompt = "Đường dẫn tệp xuất (.mauto) hoặc \"RIENG <đường dẫn>\" để chỉ xuất mẫu từ tệp:";
        ctx.Msg($"HPSAVE — xuất danh mục mẫu tô: {HatchPatternGeometry.Definitions.Count} mẫu dựng sẵn, {HatchPatternGeometry.UserDefinitions.Count} mẫu từ tệp.");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => Xuat(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("HPSAVE: cần đường dẫn tệp để ghi.");
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPSAVE: đã huỷ, chưa ghi tệp nào.");
        base.OnCancel(ctx);
    }

    public static CommandResult Xuat(CommandContext ctx, string raw)
    {
        var nhap = (raw ?? "").Trim();
        bool gomDungSan = true;
        // Example: "riêng D:\m.mauto" is not matched, but "rieng D:\m.mauto" gives gomDungSan
        // false and the path D:\m.mauto.
        if (nhap.StartsWith(ChiRieng + " ", StringComparison.OrdinalIgnoreCase))
        {
            gomDungSan = false;
            // Extra spaces after the keyword are removed by the trim inside ChuanHoaDuongDan.
            nhap = nhap[(ChiRieng.Length + 1)..];
        }
        var duongDan = HatchPatternFileCommands.ChuanHoaDuongDan(nhap);
        if (duongDan.Length == 0) { ctx.Msg("HPSAVE: nhập đường dẫn tệp."); return CommandResult.Continue; }

        var noiDung = HatchPatternGeometry.ExportCatalogText(gomDungSan);
        // The reported count comes from the catalog sizes, not from counting the exported text.
        int soMau = HatchPatternGeometry.UserDefinitions.Count + (gomDungSan ? HatchPatternGeometry.Definitions.Count : 0);
        try
        {
            if (ctx.ExportTextFile != null)
                ctx.ExportTextFile(duongDan, noiDung);
            else
            {
                var thu = Path.GetDirectoryName(duongDan);
                // A bare file name has an empty directory part, so no directory is created for it.
                if (!string.IsNullOrEmpty(thu)) Directory.CreateDirectory(thu);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(duongDan, noiDung, new System.Text.UTF8Encoding(false));
            }
        }
        catch (Exception ex) { ctx.Msg($"HPSAVE: không ghi được {duongDan} — {ex.Message}"); return CommandResult.Completed; }

        // Reached only after a successful write, because a failure returns from the catch above.
        ctx.Msg($"HPSAVE: đã xuất {soMau} mẫu ra {duongDan}.");
        if (gomDungSan)
            ctx.Msg("HPSAVE: mẫu dựng sẵn trong tệp chỉ để tham khảo — muốn nạp lại thì đổi tên trước.");
        return CommandResult.Completed;
    }
}
