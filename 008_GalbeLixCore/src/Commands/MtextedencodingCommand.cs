/*
 * Stores a free-text encoding value for the external MTEXT editor in
 * DraftingSettings.MtextedencodingPath, using the same flow as MTEXTED. Trimmed input goes to
 * SetMtextedencodingPath, and blank input only reports. Unlike MTEXTED, the value can be cleared
 * by entering text that normalizes to ".". Finish marks MtextedencodingLastRun, prints the stored
 * value (a placeholder when empty) and redraws.
 */
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.45 — Bảng mã trình soạn MTEXT external. Tách khỏi MTEXTED (v3.44).
/// `MTEXTEDENCODING [path]` (mtextedencoding) — "." xóa giá trị. TEXT type. Mặc định "" trống.
/// </summary>
public sealed class MtextedencodingCommand : CadCommandBase
{
    public override string Name => "MTEXTEDENCODING";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = $"MTEXTEDENCODING (mtextedencoding) <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Enter or blank text never clears the value; "." is the only way to empty it.
            return OnEnter(ctx);
        }

        return SetMtextedencodingPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTEDENCODING: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.MtextedencodingLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMtextedencodingPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);

        // "." clears the value
        if (normalized == ".")
        {
            // Checked before storing, so "." empties the value instead of being saved as a literal
            // dot. FormatPathDisplay then shows the placeholder.
            ctx.Settings.MtextedencodingPath = "";
            return Finish(ctx);
        }

        // If normalization yields only whitespace or nothing, the command keeps running with
        // Continue.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("MTEXTEDENCODING: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextedencodingPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunMtextedencoding(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunMtextedencoding(string rawPath, CommandContext ctx)
    {
        return SetMtextedencodingPath(rawPath, ctx);
    }

    public static string NormalizePath(string raw)
    {
        // Null input becomes an empty string before the shared normalizer is called.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(Drafting.DraftingSettings settings)
    {
        // Null and surrounding whitespace are hidden for display, and the stored value is not
        // altered.
        return (settings.MtextedencodingPath ?? "").Trim();
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Only a null value is rewritten, to empty. Finish and ReportCurrent call this before
        // printing.
        settings.MtextedencodingPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"MTEXTEDENCODING hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.MtextedencodingLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"MTEXTEDENCODING = {FormatPathDisplay(path)}.";
    }
}
