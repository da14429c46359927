/*
 * Views or records a customization file path in the drafting settings without loading any file.
 * Typed text is normalised through SaveAsCommand.NormalizePath. When something non-blank remains,
 * it is stored and passed to Finish, which sets the last-run flag, reports and redraws. Blank
 * input or Enter only reports the stored path, which is shown as a placeholder when empty.
 */
namespace GalbeLix.Core.Commands;

public sealed class CustomfileCommand : CadCommandBase
{
    public override string Name => "CUSTOMFILE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CUSTOMFILE path/filename <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        return SetCustomfilePath(line, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CUSTOMFILE: đã hủy.");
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
        ctx.Settings.CustomfileLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A path that normalises to blank is refused with a message and the command keeps waiting, so
    /// this route never stores an empty path.
    /// </summary>
    public static CommandResult SetCustomfilePath(string? rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("CUSTOMFILE: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.CustomfilePath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// With no path, the run overload only reports. With a path, it goes through the same
    /// normalisation and checks as typed input.
    /// </summary>
    public static CommandResult RunCustomfile(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCustomfile(string? rawPath, CommandContext ctx) =>
        SetCustomfilePath(rawPath, ctx);

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null reads as empty and surrounding spaces are dropped, so FormatPathDisplay shows the
    /// placeholder for either case.
    /// </summary>
    public static string ResolvePath(Drafting.DraftingSettings settings) =>
        (settings.CustomfilePath ?? "").Trim();

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Only null is replaced; a whitespace-only stored path is left as is.
        settings.CustomfilePath ??= "";
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"CUSTOMFILE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CustomfileLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"CUSTOMFILE = {FormatPathDisplay(ResolvePath(settings))} (chưa tải file).";
}
