/*
 * Stores the default plot style name in DraftingSettings.DefplstylePath, with "ByColor" as the
 * fallback. Text from OnText goes through NormalizePath. If the result is not blank, it is saved,
 * and Finish marks DefplstyleLastRun, echoes the resolved name and redraws. Empty input, OnEnter
 * and the parameterless RunDefplstyle only print the status and leave LastRun unchanged.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DEFPLSTYLE — LISP <c>DEFPLStyle</c> (BricsCAD): tên plot style mặc định khi mở bản vẽ mới.
/// </summary>
public sealed class DefplstyleCommand : CadCommandBase
{
    public const string DefaultPath = "ByColor";

    public override string Name => "DEFPLSTYLE";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt =
            "DEFPLSTYLE default plot style <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        // Null text becomes empty, so a bare Enter and a whitespace-only line take the same
        // reporting path.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        return SetDefplstylePath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DEFPLSTYLE: đã hủy.");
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
        ctx.Settings.DefplstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDefplstylePath(string rawPath, CommandContext ctx)
    {
        // The blank check runs on the normalized string, so a value written by this method is
        // normalized and never blank.
        string path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("DEFPLSTYLE: cần tên style plot mặc định.");
            return CommandResult.Continue;
        }

        ctx.Settings.DefplstylePath = path;
        return Finish(ctx);
    }

    /// <summary>Giá trị hiện tại (chỉ báo cáo).</summary>
    public static CommandResult RunDefplstyle(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    /// <summary>Thiết lập giá trị mới.</summary>
    public static CommandResult RunDefplstyle(string rawPath, CommandContext ctx)
    {
        return SetDefplstylePath(rawPath, ctx);
    }

    /// <summary>
    /// Replaces null with "" and then delegates to SaveAsCommand.NormalizePath, the same
    /// normalization DeflplstyleCommand uses.
    /// </summary>
    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Resolution trims and falls back twice: a null setting gives "ByColor", and a stored "
        // " also gives "ByColor".
        string path = (settings.DefplstylePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(path) ? DefaultPath : path;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Fills only a null value. Whitespace stays in settings and is masked by ResolvePath when
        // reported.
        settings.DefplstylePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        string last = settings.DefplstyleLastRun ? "true" : "false";
        return $"DEFPLSTYLE hiện tại: path={FormatPathDisplay(path)}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "DEFPLSTYLE = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
