/*
 * Records a UCS origin as text on the shared DraftingSettings and reports it as messages, without
 * changing the runtime UCS. Blank input or Enter only reports. Other text goes to SetUcsorgPath,
 * which stores the normalized text, or the default origin for ".". Finish then sets UcsorgLastRun,
 * prints the recorded value and redraws. Unlike the name command, the origin is never left blank:
 * ResolvePath and EnsureDefaults both turn null or whitespace into the default. The text is not
 * parsed into coordinates.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UCSORG — reports/records the UCS origin path (blank reports;
/// . resets to default 0,0,0). Display/record only — runtime UCS
/// unchanged.
/// </summary>
public sealed class UcsorgCommand : CadCommandBase
{
    /// <summary>
    /// Used both as the reset value for "." and as the fallback for a null or blank stored origin.
    /// </summary>
    public const string DefaultPath = "0.0000,0.0000,0.0000";
    public const string ClearToken = ".";
    public override string Name => "UCSORG";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"UCSORG UCS origin <{FormatPathDisplay(current)}>:";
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
        return SetUcsorgPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UCSORG: đã hủy.");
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
        ctx.Settings.UcsorgLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetUcsorgPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        if (normalized == ClearToken)
        {
            ctx.Settings.UcsorgPath = DefaultPath;
            return Finish(ctx);
        }
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("UCSORG: cần UCS origin (hoặc . để mặc định).");
            return CommandResult.Continue;
        }

        // No coordinate check happens here; the normalized text is stored verbatim.
        ctx.Settings.UcsorgPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunUcsorg(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunUcsorg(string rawPath, CommandContext ctx)
    {
        return SetUcsorgPath(rawPath, ctx);
    }

    public static string NormalizePath(string raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        var raw = (settings.UcsorgPath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(raw) ? DefaultPath : raw;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.UcsorgPath ??= DefaultPath;
        // The ??= above only covers null. This second check also replaces an empty or
        // whitespace-only origin, so after EnsureDefaults the stored value is never blank.
        if (string.IsNullOrWhiteSpace(settings.UcsorgPath))
        {
            settings.UcsorgPath = DefaultPath;
        }
    }

    public static string FormatPathDisplay(string path)
    {
        // ResolvePath never returns empty, so the placeholder appears only when a caller passes an
        // empty string directly.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        var lastRun = settings.UcsorgLastRun ? "true" : "false";
        return $"UCSORG hiện tại: path={FormatPathDisplay(path)}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"UCSORG = {FormatPathDisplay(path)}.";
    }
}
