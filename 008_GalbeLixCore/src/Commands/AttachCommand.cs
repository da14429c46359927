/*
 * Stores a reference path string in the drafting settings. Typed text goes through
 * SaveAsCommand.NormalizePath. If the result is not blank, it becomes AttachPath, and Finish sets
 * the last-run flag, reports and redraws. Enter, or RunAttach without a path, only reports the
 * stored path, displayed as "(trống)" when empty.
 */
namespace GalbeLix.Core.Commands;

/// <summary>ATTACH — luu duong dan reference (placeholder, chua gan underlay runtime).</summary>
public sealed class AttachCommand : CadCommandBase
{
    public override string Name => "ATTACH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        // The prompt default is the trimmed stored path, or the empty-path text when nothing is
        // stored.
        Prompt = "ATTACH path/filename <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        return SetAttachPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ATTACH: đã hủy.");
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
        ctx.Settings.AttachLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAttachPath(string rawPath, CommandContext ctx)
    {
        // The normalized result is checked here because RunAttach(string) reaches this method
        // without OnText's empty-input check, and null input becomes "".
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("ATTACH: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        // A blank result returns Continue, so no path is stored.
        ctx.Settings.AttachPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunAttach(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunAttach(string rawPath, CommandContext ctx)
        => SetAttachPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trims the path and maps null to "" for display. The stored value itself is left untouched.
    /// </summary>
    public static string ResolvePath(Drafting.DraftingSettings settings)
        => (settings.AttachPath ?? "").Trim();

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Replaces only null. A whitespace-only path stays stored as is and simply resolves to
        // empty.
        settings.AttachPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"ATTACH hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.AttachLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"ATTACH = {FormatPathDisplay(ResolvePath(settings))} (chưa gắn underlay).";
}
