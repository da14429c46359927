/*
 * Stores a path or file name for a coordination model in the drafting settings and marks the
 * command as run. Typed text goes through SetCoordinationmodelPath, which normalizes it with
 * SaveAsCommand's rules and refuses a blank result. An empty entry or Enter only reports the
 * stored path. Only the string is kept: the recorded message says no NWD/NWC file is attached, and
 * nothing here opens or checks a file.
 */
namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Drafting;

/// <summary>COORDINATIONMODEL — đặt đường dẫn mô hình phối hợp (một dòng lệnh).</summary>
public sealed class CoordinationmodelCommand : CadCommandBase
{
    public override string Name => "COORDINATIONMODEL";

    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        // The prompt default shows the trimmed stored path, or the "(trống)" placeholder when it
        // is empty, so a null setting never reaches the prompt text.
        Prompt = "COORDINATIONMODEL path/filename <" + FormatPathDisplay(cur) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
        {
            return OnEnter(ctx);
        }

        return SetCoordinationmodelPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COORDINATIONMODEL: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Hiển thị đường dẫn mô hình phối hợp hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi nhận lần chạy COORDINATIONMODEL.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CoordinationmodelLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCoordinationmodelPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Input that normalizes to blank is refused with Continue, which keeps the prompt open and
        // leaves the stored path as it was.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("COORDINATIONMODEL: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.CoordinationmodelPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Đọc đường dẫn mô hình phối hợp hiện tại.</summary>
    public static CommandResult RunCoordinationmodel(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// This overload pair mirrors the interactive paths: without a path it only reports, and with a
    /// path it sets the value.
    /// </summary>
    public static CommandResult RunCoordinationmodel(string rawPath, CommandContext ctx) =>
        SetCoordinationmodelPath(rawPath, ctx);

    /// <summary>Chuẩn hóa path/filename: bỏ khoảng trắng và dấu ngoặc kép.</summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trimming applies only to the value returned for display. The stored string is left as
    /// written, and null reads as empty.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.CoordinationmodelPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. An empty or whitespace path is kept as it is.
        settings.CoordinationmodelPath ??= "";
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var p = ResolvePath(settings);
        return "COORDINATIONMODEL hiện tại: path=" + FormatPathDisplay(p) +
            ", lastRun=" + (settings.CoordinationmodelLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var p = ResolvePath(settings);
        return "COORDINATIONMODEL = " + FormatPathDisplay(p) + " (chưa gắn NWD/NWC).";
    }
}
