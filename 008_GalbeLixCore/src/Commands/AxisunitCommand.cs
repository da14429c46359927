/*
 * Stores a free-text axis unit path or name in settings, where a single "." means clear it. Typed
 * text goes to SetAxisunitPath. It normalizes the text with SaveAsCommand.NormalizePath and then
 * clears, rejects or stores it before Finish marks the last run, reports and redraws. Enter or
 * blank text only reports the current value. There is no range check: any non-blank normalized
 * text is kept.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AXISUNIT — sets the axis unit path / name. Stub: path stored.</summary>
public sealed class AxisunitCommand : CadCommandBase
{
    public override string Name => "AXISUNIT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = "AXISUNIT (don vi axis) <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        return SetAxisunitPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AXISUNIT: đã hủy.");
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
        ctx.Settings.AxisunitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAxisunitPath(string rawPath, CommandContext ctx)
    {
        // The "." test is made on the normalized text, so it depends on what NormalizePath returns
        // rather than on the raw input.
        var normalized = NormalizePath(rawPath);
        if (normalized == ".")
        {
            ctx.Settings.AxisunitPath = "";
            return Finish(ctx);
        }

        // Text that normalizes to blank is refused with Continue rather than stored, so clearing
        // needs the explicit ".".
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("AXISUNIT: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.AxisunitPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunAxisunit(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunAxisunit(string rawPath, CommandContext ctx)
    {
        return SetAxisunitPath(rawPath, ctx);
    }

    /// <summary>
    /// A null argument is passed on as an empty string.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trims on read and treats null as empty, so callers always get a non-null string.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        return (settings.AxisunitPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.AxisunitPath ??= "";
    }

    /// <summary>
    /// An empty path is shown as a placeholder label in prompts and status text.
    /// </summary>
    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "AXISUNIT hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
            + ", lastRun=" + (settings.AxisunitLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "AXISUNIT = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
