/*
 * Stores SELECTIONAREA as an integer flag, 0 or 1, in the shared DraftingSettings and records that
 * a value was set. Typed text is parsed, written to settings and passed to Finish, which sets the
 * last-run flag, prints the value and redraws. Enter or a blank line only reports. ResolveEnabled
 * reads any stored value other than 0 or 1 as DefaultEnabled, and EnsureDefaults writes that
 * default back before status or a recorded value is printed.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Quản lý SELECTIONAREA 0=off, 1=on: lưu cờ.</summary>
public sealed class SelectionareaCommand : CadCommandBase
{
    /// <summary>
    /// Used for stored values outside 0–1, and the value TryParseInput sets its out parameter to
    /// before parsing.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "SELECTIONAREA";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"SELECTIONAREA (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Input that does not parse to 0 or 1 leaves the setting alone and keeps the command open
        // for another try.
        if (!TryParseInput(raw, out var enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("SELECTIONAREA: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionareaEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SELECTIONAREA: đã hủy.");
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
        ctx.Settings.SelectionareaLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes back whatever ResolveEnabled reads, so an invalid stored value such as -1 is replaced
    /// by 0 and recorded as a run.
    /// </summary>
    public static CommandResult RunSelectionarea(CommandContext ctx)
        => RunSelectionarea(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunSelectionarea(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("SELECTIONAREA: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionareaEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SelectionareaEnabled))
            settings.SelectionareaEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.SelectionareaEnabled))
            return DefaultEnabled;
        return settings.SelectionareaEnabled;
    }

    /// <summary>
    /// Exact "1" or "0" and case-insensitive ON or OFF are handled first. Anything else goes to int
    /// parsing, invariant culture then current culture, so "+1" is accepted as 1, while "3" parses
    /// but makes the method return false.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
        {
            enabled = 1;
            return true;
        }
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
        {
            enabled = 0;
            return true;
        }

        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) ||
            int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return IsValidEnabled(enabled);

        return false;
    }

    /// <summary>
    /// Range check used by parsing, OnText, EnsureDefaults, ResolveEnabled and RunSelectionarea
    /// alike.
    /// </summary>
    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings) =>
        $"SELECTIONAREA hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.SelectionareaLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONAREA = {ResolveEnabled(settings)}.";
}
