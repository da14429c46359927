/*
 * Remembers a path or block name for a block save-as and reports it; this code writes no file.
 * OnText sends non-empty replies to SetBsaveasPath, which normalizes them, rejects a blank result,
 * stores the value in DraftingSettings and calls Finish. Finish marks the last run and redraws.
 * ResolvePath reads null as empty, and an empty value is shown as a placeholder in the prompt and
 * the status lines.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// **BSAVEAS** — ghi nhớ đường dẫn / tên block cho save-as (substrate, chưa ghi file).
public sealed class BsaveasCommand : CadCommandBase
{
    public override string Name => "BSAVEAS";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = $"BSAVEAS path <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetBsaveasPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BSAVEAS: đã hủy.");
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
        ctx.Settings.BsaveasLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetBsaveasPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // A reply that normalizes to blank leaves the command open with Continue, so nothing empty
        // is stored.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("BSAVEAS: cần đường dẫn / tên block.");
            return CommandResult.Continue;
        }

        ctx.Settings.BsaveasPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// The no-argument CLI entry only reports, so it neither changes the path nor sets the last-run
    /// flag.
    /// </summary>
    public static CommandResult RunBsaveas(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunBsaveas(string rawPath, CommandContext ctx)
    {
        return SetBsaveasPath(rawPath, ctx);
    }

    /// <summary>
    /// Normalization is shared with SaveAsCommand, so both commands treat path text the same way. A
    /// null input becomes an empty string first.
    /// </summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null reads as empty and surrounding spaces are dropped before display.
        return (settings.BsaveasPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null path is replaced; an empty string is left unchanged.
        settings.BsaveasPath ??= "";
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"BSAVEAS hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.BsaveasLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"BSAVEAS = {FormatPathDisplay(ResolvePath(settings))} (chưa save-as block).";
}
