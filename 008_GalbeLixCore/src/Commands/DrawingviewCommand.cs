/*
 * Stores an on/off setting as 0 or 1, taken from typed text (0, 1, ON or OFF in any letter case)
 * or from the static RunDrawingview entry points. A stored value other than 0 or 1 is shown as the
 * default 0 and is reset to 0 by EnsureDefaults before reporting or finishing. Setting a value
 * marks the last-run flag, prints the result and asks for a redraw; invalid input leaves the
 * command open for another try.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DRAWINGVIEW — Persist AutoCAD-style drawing view enabled flag.
/// Stored on <see cref="DraftingSettings.DrawingviewEnabled"/>.
/// </summary>
public sealed class DrawingviewCommand : CadCommandBase
{
    public const int DefaultEnabled = 0;

    public override string Name => "DRAWINGVIEW";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"DRAWINGVIEW (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // 'on' and 'Off' are accepted because the words are matched ignoring case, while inputs
        // such as '2' or 'yes' bring the prompt back.
        if (!TryParseInput(input, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("DRAWINGVIEW: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DrawingviewEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DRAWINGVIEW: đã hủy.");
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
        ctx.Settings.DrawingviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// This stores the resolved value again, turning an invalid stored value into 0, and records
    /// the run.
    /// </summary>
    public static CommandResult RunDrawingview(CommandContext ctx)
        => RunDrawingview(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunDrawingview(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("DRAWINGVIEW: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.DrawingviewEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any stored value other than 0 or 1 is overwritten with 0.
        if (!IsValidEnabled(settings.DrawingviewEnabled))
            settings.DrawingviewEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.DrawingviewEnabled))
            return DefaultEnabled;
        return settings.DrawingviewEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The ON/OFF words and the exact strings '1' and '0' are checked before any numeric
        // parsing.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            enabled = 1;
            return true;
        }

        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            enabled = 0;
            return true;
        }

        // Numeric parsing catches forms such as '+1' or '01' that the exact checks miss, then
        // applies the range check, so '2' parses but the method returns false.
        var ok = int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled);
        if (!ok)
            return false;

        return IsValidEnabled(enabled);
    }

    /// <summary>Kiểm tra giá trị 0 = off, 1 = on.</summary>
    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// Values outside 0 and 1 are printed as a bare number in invariant culture.
    /// </summary>
    public static string FormatEnabled(int enabled) =>
        enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

    public static string FormatStatus(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        var last = settings.DrawingviewLastRun ? "true" : "false";
        // The on/off label comes from the resolved value, so any invalid stored value reads as
        // off.
        return $"DRAWINGVIEW hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var enabled = ResolveEnabled(settings);
        return $"DRAWINGVIEW = {enabled}.";
    }
}
