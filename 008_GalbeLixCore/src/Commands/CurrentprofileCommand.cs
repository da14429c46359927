/*
 * Reads or sets the profile name held in DraftingSettings.CurrentprofilePath. Unlike the other
 * path prompts, a normalized "." clears the value to an empty string. The prompt shows the trimmed
 * current value, and Enter or blank input only reports it. Other input is normalized by
 * SaveAsCommand.NormalizePath, stored if it is not blank, and completed by Finish, which sets
 * CurrentprofileLastRun, prints the value and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class CurrentprofileCommand : CadCommandBase
{
    public override string Name => "CURRENTPROFILE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CURRENTPROFILE (profile hien tai) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input reports only; clearing needs the explicit "." entry handled in
        // SetCurrentprofilePath.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCurrentprofilePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CURRENTPROFILE: đã hủy.");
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
        ctx.Settings.CurrentprofileLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCurrentprofilePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The "." check runs before the blank check, so a clear request is not refused as empty
        // input. The path is set to "" rather than null and then finished normally.
        if (normalized == ".")
        {
            ctx.Settings.CurrentprofilePath = "";
            return Finish(ctx);
        }

        // Any other blank normalized result is refused with Continue, and the profile is not
        // changed.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CURRENTPROFILE: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.CurrentprofilePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunCurrentprofile(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCurrentprofile(string rawPath, CommandContext ctx)
        => SetCurrentprofilePath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
        => (settings.CurrentprofilePath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Turns only null into "", which matches the empty value that the "." clear stores.
        settings.CurrentprofilePath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"CURRENTPROFILE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CurrentprofileLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"CURRENTPROFILE = {FormatPathDisplay(ResolvePath(settings))}.";
}
