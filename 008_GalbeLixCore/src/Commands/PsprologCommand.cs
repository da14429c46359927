/*
 * Holds the PostScript prolog path or name as a drafting setting. Start shows the current value,
 * Enter only reports it, and typed text is normalized and stored, with a lone dot clearing it.
 * Storing goes through Finish, which marks lastRun and redraws, while reporting leaves lastRun
 * untouched. The RunPsprolog overloads give the same two paths without a prompt.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands;

/// <summary>PSPROLOG typed command: đường dẫn / tên prolog PostScript.</summary>
public sealed class PsprologCommand : CadCommandBase
{
    public override string Name => "PSPROLOG";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"PSPROLOG (prolog PostScript) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return OnEnter(ctx);

        return SetPsprologPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PSPROLOG: đã hủy.");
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
        ctx.Settings.PsprologLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPsprologPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The dot test runs on the normalized text and is the only way to store an empty path;
        // blank text from OnText is sent to OnEnter instead.
        if (path == ".")
        {
            ctx.Settings.PsprologPath = "";
            return Finish(ctx);
        }

        // Reached when the normalized text is blank; the command keeps prompting.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("PSPROLOG: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.PsprologPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunPsprolog(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunPsprolog(string rawPath, CommandContext ctx) =>
        SetPsprologPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null becomes empty and surrounding spaces are dropped, so display and status never see null.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.PsprologPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.PsprologPath ??= "";
    }

    /// <summary>
    /// Empty paths display as a placeholder instead of an empty pair of angle brackets in the
    /// prompt.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PSPROLOG hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.PsprologLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PSPROLOG = {FormatPathDisplay(ResolvePath(settings))}.";
}
