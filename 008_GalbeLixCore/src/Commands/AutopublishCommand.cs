/*
 * Manages the AUTOPUBLISH on/off flag, held as the integer 0 or 1 in
 * ctx.Settings.AutopublishEnabled with 0 as the fallback. OnText accepts either a keyword or a
 * number through TryParseInput, stores the result and ends in Finish. Finish repairs an invalid
 * stored value, sets AutopublishLastRun, echoes the value and redraws. Enter alone only reports
 * the state through ReportCurrent. The static RunAutopublish overloads expose the same validate,
 * store and Finish path to code that does not use the prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AUTOPUBLISH command stub — autopublish enabled flag (0–1, ON/OFF).</summary>
public sealed class AutopublishCommand : CadCommandBase
{
    /// <summary>
    /// Fallback meaning off, used for any stored value other than 0 or 1.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "AUTOPUBLISH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveEnabled(ctx.Settings);
        Prompt = $"AUTOPUBLISH (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and empty input reports the current state instead of changing it.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Both parsing and the range test must pass before anything is stored. Otherwise the
        // command stays active.
        if (!TryParseInput(raw, out var value) || !IsValidEnabled(value))
        {
            ctx.Msg("AUTOPUBLISH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutopublishEnabled = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTOPUBLISH: đã hủy.");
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
        ctx.Settings.AutopublishLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved state. A stored 3 resolves to 0, which is then written back and
    /// recorded.
    /// </summary>
    public static CommandResult RunAutopublish(CommandContext ctx)
        => RunAutopublish(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunAutopublish(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("AUTOPUBLISH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutopublishEnabled = enabled;
        return Finish(ctx);
    }

    /// <summary>
    /// Mutating repair used before messages are built, so the reported value always matches what is
    /// stored.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AutopublishEnabled))
            settings.AutopublishEnabled = DefaultEnabled;
    }

    /// <summary>
    /// Read-only: a stored 3 is reported as 0 and left as it is in settings.
    /// </summary>
    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.AutopublishEnabled))
            return DefaultEnabled;
        return settings.AutopublishEnabled;
    }

    /// <summary>
    /// ON and OFF match in any letter case, and the exact digits 1 and 0 are taken directly.
    /// Anything else falls through to integer parsing, so "01" becomes 1, while "2" parses but
    /// fails the range check.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = default;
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
            return false;

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
        => enabled is 0 or 1;

    /// <summary>
    /// Labels the two legal values. Any other number is returned as its plain digits.
    /// </summary>
    public static string FormatEnabled(int enabled)
        => enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// The on/off word is derived from the resolved value, so an invalid stored value is shown as 0
    /// (off).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"AUTOPUBLISH hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.AutopublishLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AUTOPUBLISH = {ResolveEnabled(settings)}.";
}
