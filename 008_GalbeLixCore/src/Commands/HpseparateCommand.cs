/*
 * Reads, validates and stores the HPSEPARATE on/off flag in the shared DraftingSettings, either
 * through the interactive Start/OnText/OnEnter flow or through the static RunHpseparate entry
 * points. Every successful write goes through Finish, which normalizes the setting, marks
 * HpseparateLastRun, reports the value and redraws. ResolveEnabled is the read-only view used by
 * prompts and messages: it shows an invalid stored value as DefaultEnabled without writing it
 * back, while EnsureDefaults does write it back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting session HPSEPARATE — boolean enabled (0/1): on = separate hatch objects. Main-thread DI safe.
/// </summary>
public sealed class HpseparateCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored flag is anything other than 0 or 1, so an out-of-range setting
    /// reads as off.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "HPSEPARATE";

    /// <summary>
    /// Start only reads settings: it shows the resolved value as the prompt default and prints the
    /// status, changing nothing.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var enabled = ResolveEnabled(ctx.Settings);
        Prompt = $"HPSEPARATE (0=off, 1=on, ON/OFF) <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Empty input reports the current value without marking HpseparateLastRun, unlike a successful
    /// entry.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Invalid input such as "2" or "yes" leaves the setting untouched and returns Continue
        // instead of Completed.
        if (!TryParseInput(raw, out int enabled) || !IsValidEnabled(enabled))
        {
            ctx.Msg("HPSEPARATE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpseparateEnabled = enabled;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPSEPARATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults writes DefaultEnabled over an out-of-range stored value, so a plain Enter
        // also normalizes the setting, e.g. a stored 7 becomes 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish is public, so normalizing here also covers callers that stored the value
        // themselves before calling it.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpseparateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so a stored 7 becomes 0 and is then written and recorded as a
    /// fresh run.
    /// </summary>
    public static CommandResult RunHpseparate(CommandContext ctx) =>
        RunHpseparate(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunHpseparate(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("HPSEPARATE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpseparateEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpseparateEnabled))
            settings.HpseparateEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.HpseparateEnabled))
            return DefaultEnabled;
        return settings.HpseparateEnabled;
    }

    /// <summary>
    /// Accepts ON/OFF in any case, or any integer text that parses to 0 or 1. For example, "01" and
    /// "+1" both give 1. The invariant culture is tried first, then the current culture.
    /// </summary>
    public static bool TryParseInput(string? input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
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

        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }
        // An integer outside 0–1, e.g. "2", returns false but leaves enabled holding 2, so callers
        // must rely on the return value.
        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled == 0 || enabled == 1;

    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings) =>
        $"HPSEPARATE hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.HpseparateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPSEPARATE = {ResolveEnabled(settings)}.";
}
