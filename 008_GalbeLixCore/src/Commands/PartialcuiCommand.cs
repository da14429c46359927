/*
 * Records a partial customization file path as plain text in DraftingSettings.PartialcuiPath, plus
 * a last-run flag; the file itself is not loaded. Typed text is trimmed, passed through
 * SaveAsCommand.NormalizePath and stored if anything is left. Finish then sets the flag, prints
 * the path and redraws. Empty input, and RunPartialcui without a path, only report the current
 * path.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PARTIALCUI — chỉ định file .cuix/.cui bổ sung.
/// <para>GalbeLix chỉ lưu đường dẫn vào thiết lập; không tải CUIx.</para></summary>
public sealed class PartialcuiCommand : CadCommandBase
{
    public override string Name => "PARTIALCUI";

    public override void Start(CommandContext ctx)
    {
        var hien = ResolvePath(ctx.Settings);
        // An empty stored path is shown as (trống) and not as empty angle brackets.
        Prompt = $"PARTIALCUI path/filename <{FormatPathDisplay(hien)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        return SetPartialcuiPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx) { ctx.Msg("PARTIALCUI: đã hủy."); base.OnCancel(ctx); }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PartialcuiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPartialcuiPath(string? rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // A path that normalises to blank returns Continue and keeps the previous setting.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("PARTIALCUI: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.PartialcuiPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// This overload only reports and leaves PartialcuiLastRun unchanged.
    /// </summary>
    public static CommandResult RunPartialcui(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunPartialcui(string? rawPath, CommandContext ctx)
        => SetPartialcuiPath(rawPath, ctx);

    /// <summary>
    /// Null becomes an empty string first, so SaveAsCommand.NormalizePath always gets a string.
    /// </summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and surrounding whitespace both read as an empty path.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.PartialcuiPath ?? "").Trim();

    /// <summary>
    /// Only null is replaced. A stored value that is only whitespace stays as it is, and
    /// ResolvePath reads it as empty.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
        => settings.PartialcuiPath ??= "";

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"PARTIALCUI hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.PartialcuiLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PARTIALCUI = {FormatPathDisplay(ResolvePath(settings))} (chưa tải .cuix).";
}
