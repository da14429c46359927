/*
 * Keeps the CUILOAD file path in DraftingSettings.CuiloadPath; per its recorded message, no .cuix
 * is actually loaded. Start prompts with the trimmed current path, and Enter or blank text just
 * prints the status. Other text is normalized by SaveAsCommand.NormalizePath and, when not blank,
 * stored. Finish then marks CuiloadLastRun, prints the recorded path and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class CuiloadCommand : CadCommandBase
{
    public override string Name => "CUILOAD";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CUILOAD path/filename <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input is not a clear request; it behaves exactly like Enter.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCuiloadPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CUILOAD: đã hủy.");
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
        ctx.Settings.CuiloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCuiloadPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A path that is blank after normalization returns Continue with a message, and the
        // setting is left as it was.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CUILOAD: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        // Written before Finish, because FormatRecorded reads the value back from settings.
        ctx.Settings.CuiloadPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunCuiload(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCuiload(string rawPath, CommandContext ctx)
        => SetCuiloadPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
        => (settings.CuiloadPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Converts only null to "", so the stored path is never null after a report or finish.
        settings.CuiloadPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"CUILOAD hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CuiloadLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"CUILOAD = {FormatPathDisplay(ResolvePath(settings))} (chưa tải .cuix).";
}
