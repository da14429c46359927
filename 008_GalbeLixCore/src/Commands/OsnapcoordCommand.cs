/*
 * Stores a 0/1 OSNAPCOORD switch in DraftingSettings.OsnapcoordEnabled and sets OsnapcoordLastRun
 * each time a value is recorded. Start prompts with the resolved value and prints the status line.
 * OnText accepts ON/OFF or a number through TryParseInput, stores it and finishes. A blank Enter
 * only reports. The static RunOsnapcoord overloads reuse the same check and Finish for
 * non-interactive callers. Reads go through ResolveEnabled, so an invalid stored value shows as 0
 * until a report or finish writes 0 back.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

// OSNAPCOORD: typed coordinate entry boundary, stored in
// DraftingSettings.OsnapcoordEnabled.
// Empty input keeps the current value; explicit entries are validated as 0 or 1.
public sealed class OsnapcoordCommand : CadCommandBase
{
    /// <summary>
    /// The fallback used by ResolveEnabled and EnsureDefaults, and the out value when TryParseInput
    /// gets blank input.
    /// </summary>
    public const int DefaultEnabled = 0;

    public override string Name => "OSNAPCOORD";

    public override void Start(CommandContext ctx)
    {
        // Read-only: an invalid stored value appears as <0> in the prompt without being
        // overwritten here.
        int current = ResolveEnabled(ctx.Settings);
        Prompt = $"OSNAPCOORD (0=off, 1=on, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Routing through OnEnter makes a cleared buffer behave exactly like a plain Enter, so
            // it reports and completes.
            return OnEnter(ctx);
        }

        // Unparsable text and numbers other than 0 or 1 both get the one usage message, and the
        // command stays open for another try.
        if (!TryParseInput(trimmed, out int parsed) || !IsValidEnabled(parsed))
        {
            ctx.Msg("OSNAPCOORD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.OsnapcoordEnabled = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("OSNAPCOORD: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting repairs storage first, so a stored 7 is replaced with 0 even though nothing
        // was typed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every successful record, even when the value did not change.
        ctx.Settings.OsnapcoordLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunOsnapcoord(CommandContext ctx)
    {
        // With no argument, re-records the resolved value; this marks LastRun, redraws, and
        // replaces an invalid stored value with 0.
        return RunOsnapcoord(ResolveEnabled(ctx.Settings), ctx);
    }

    public static CommandResult RunOsnapcoord(int enabled, CommandContext ctx)
    {
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("OSNAPCOORD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.OsnapcoordEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.OsnapcoordEnabled))
        {
            settings.OsnapcoordEnabled = DefaultEnabled;
        }
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        return IsValidEnabled(settings.OsnapcoordEnabled) ? settings.OsnapcoordEnabled : DefaultEnabled;
    }

    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = DefaultEnabled;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // Keywords are checked first and case-insensitively, so "on", "On" and "ON" all give 1.
        // The exact strings "1" and "0" short-circuit before numeric parsing.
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

        // The numeric fallback catches forms such as "01" or "+1" (giving 1) and "-0" (giving 0).
        // "2" parses here but fails the range check below.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
        {
            return false;
        }

        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled)
    {
        return enabled == 0 || enabled == 1;
    }

    public static string FormatEnabled(int enabled)
    {
        // Labels 0 and 1 and prints any other number bare, for example 7 prints as "7".
        return enabled switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => enabled.ToString(CultureInfo.InvariantCulture)
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // A stored 7 prints as "enabled=0 (off)" because both parts use ResolveEnabled rather than
        // the raw field.
        return $"OSNAPCOORD hiện tại: enabled={ResolveEnabled(settings)} ({(ResolveEnabled(settings) == 1 ? "on" : "off")}), lastRun={(settings.OsnapcoordLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"OSNAPCOORD = {ResolveEnabled(settings)}.";
    }
}
