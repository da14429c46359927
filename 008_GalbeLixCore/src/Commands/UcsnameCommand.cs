/*
 * Records a UCS name as text on the shared DraftingSettings and reports it back as messages,
 * without changing the runtime UCS. Start builds the prompt from the stored name and prints the
 * status. Enter or blank text only reports. Other text goes to SetUcsnamePath, which stores the
 * name, or clears it for ".", and then hands off to Finish to set the last-run flag, print the
 * recorded value and redraw. ReportCurrent and Finish both call EnsureDefaults first, so a null
 * name becomes empty before any formatting. The static RunUcsname overloads reach the same two
 * paths without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UCSNAME — reports or records the named UCS path (blank reports;
/// . clears). Display/record only — runtime UCS unchanged.
/// </summary>
public sealed class UcsnameCommand : CadCommandBase
{
    /// <summary>
    /// An empty default means clearing leaves no name, and ResolvePath maps a blank stored value
    /// back to this same empty string.
    /// </summary>
    public const string DefaultPath = "";
    public const string ClearToken = ".";
    public override string Name => "UCSNAME";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"UCSNAME UCS name <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }
        return SetUcsnamePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UCSNAME: đã hủy.");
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
        // Only Finish sets UcsnameLastRun, so a plain report never turns lastRun true in the
        // status line.
        ctx.Settings.UcsnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetUcsnamePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The clear token is matched against the normalized text, and it is tested before the
        // blank check.
        if (normalized == ClearToken)
        {
            ctx.Settings.UcsnamePath = DefaultPath;
            return Finish(ctx);
        }
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("UCSNAME: cần tên UCS (hoặc . để xóa).");
            // Continue keeps the command waiting instead of completing. OnText never sends blank
            // text here, so this branch is reached when the normalized text is blank, for example
            // a blank rawPath passed to RunUcsname.
            return CommandResult.Continue;
        }

        ctx.Settings.UcsnamePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunUcsname(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunUcsname(string rawPath, CommandContext ctx)
    {
        return SetUcsnamePath(rawPath, ctx);
    }

    public static string NormalizePath(string raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        var raw = (settings.UcsnamePath ?? "").Trim();
        return string.IsNullOrEmpty(raw) ? DefaultPath : raw;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.UcsnamePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        var lastRun = settings.UcsnameLastRun ? "true" : "false";
        return $"UCSNAME hiện tại: path={FormatPathDisplay(path)}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"UCSNAME = {FormatPathDisplay(path)}.";
    }
}
