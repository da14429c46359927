/*
 * Records a CUIIMPORT source path in DraftingSettings.CuiimportPath; nothing is imported, as the
 * recorded message states. The prompt shows the trimmed current path, or a placeholder when it is
 * empty. Empty input reports the status. Non-empty input is normalized through
 * SaveAsCommand.NormalizePath and, if not blank, saved before Finish sets CuiimportLastRun,
 * reports and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class CuiimportCommand : CadCommandBase
{
    public override string Name => "CUIIMPORT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CUIIMPORT path/filename <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Trimmed-empty input takes the report route and leaves CuiimportPath untouched.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCuiimportPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CUIIMPORT: đã hủy.");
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
        ctx.Settings.CuiimportLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCuiimportPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The check runs on the normalized text, so raw input can pass the trim test and still be
        // refused here.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CUIIMPORT: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.CuiimportPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Report-only entry point; it can change settings only by turning a null path into "" through
    /// EnsureDefaults.
    /// </summary>
    public static CommandResult RunCuiimport(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCuiimport(string rawPath, CommandContext ctx)
        => SetCuiimportPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
        => (settings.CuiimportPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Fills only a null path; stored text is never rewritten here.
        settings.CuiimportPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"CUIIMPORT hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CuiimportLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"CUIIMPORT = {FormatPathDisplay(ResolvePath(settings))} (chưa nhập .cuix).";
}
