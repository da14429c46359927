/*
 * Keeps the SELECTIONCYCLINGMODE value as an integer count of 0, 1 or 2 in the drafting settings,
 * and marks it last-run once a value is accepted. Typed replies go through TryParseInput and
 * IsValidCount, are stored, and are handed to Finish. The static RunSelectioncyclingmode overloads
 * take the same route for callers that already hold a number. ResolveCount reads the stored count
 * and substitutes DefaultCount when it is out of range, but writes nothing. EnsureDefaults writes
 * that fallback back, and ReportCurrent and Finish call it first so their messages match the
 * stored value.
 */
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTIONCYCLINGMODE — count; persists on last-run. ARCH-927.
/// AutoCAD SELECTIONCYCLINGMODE (0=off, 1=on, 2=on+list).
/// </summary>
public sealed class SelectioncyclingmodeCommand : CadCommandBase
{
    public override string Name => "SELECTIONCYCLINGMODE";

    /// <summary>
    /// Fallback for any stored count outside 0..2. For example, a stored 7 is shown as 2 by
    /// ResolveCount and overwritten with 2 by EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 2;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"{Name} (0=off, 1=on, 2=on+list, OFF/ON/LIST) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, so a blank or whitespace-only reply reports the current value
        // and completes instead of prompting again.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseInput(input, out var count) || !IsValidCount(count))
        {
            ctx.Msg($"{Name}: dùng 0, 1, 2, OFF, ON, hoặc LIST.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectioncyclingmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg($"{Name}: đã hủy.");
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
        // The last-run flag is raised only here, after a value has been validated and stored.
        // Reporting the current value leaves it untouched.
        ctx.Settings.SelectioncyclingmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplying the resolved count repairs an invalid stored value to the default and also sets
    /// the last-run flag.
    /// </summary>
    public static CommandResult RunSelectioncyclingmode(CommandContext ctx) =>
        RunSelectioncyclingmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSelectioncyclingmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SELECTIONCYCLINGMODE: dùng 0, 1, 2, OFF, ON, hoặc LIST.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectioncyclingmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectioncyclingmodeCount))
            settings.SelectioncyclingmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.SelectioncyclingmodeCount)
            ? settings.SelectioncyclingmodeCount
            : DefaultCount;

    public static bool TryParseInput(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var t = input.Trim();
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase) || t == "0")
        {
            count = 0;
            return true;
        }

        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase) || t == "1")
        {
            count = 1;
            return true;
        }

        if (t.Equals("LIST", StringComparison.OrdinalIgnoreCase) || t == "2")
        {
            count = 2;
            return true;
        }

        // After the keywords, digits are tried with the invariant culture and then the current
        // culture. NumberStyles.Integer allows a leading sign, so "+2" or "02" yields 2. "3"
        // parses but fails the range check, so the method returns false with 3 left in count.
        return (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
              || int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
             && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is 0 or 1 or 2;

    /// <summary>
    /// Labels 0..2 and prints any other number bare, e.g. 2 becomes "2 (on+list)" and 5 becomes
    /// "5".
    /// </summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        2 => "2 (on+list)",
        _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var c = ResolveCount(settings);
        // Start calls this without EnsureDefaults, so an invalid stored count is displayed as the
        // default while the settings still hold the invalid number.
        return $"SELECTIONCYCLINGMODE hiện tại: count={c} ({FormatCountLabel(c)}), lastRun={(settings.SelectioncyclingmodeLastRun ? "true" : "false")}";
    }
    
    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONCYCLINGMODE = {ResolveCount(settings)}.";

    private static string FormatCountLabel(int count) => count switch
    {
        0 => "off",
        1 => "on",
        2 => "on+list",
        _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };
}
