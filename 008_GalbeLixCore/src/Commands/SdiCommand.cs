/*
 * Reads and sets the SDI mode, stored as SdiCount, where 0 means Off and 1 means On, and sets
 * SdiLastRun when a mode is recorded. Typed text accepts digits or the words On/Off through
 * TryParseCount, and scripts pass an int to RunSdi. Every valid write ends in Finish, which
 * normalizes settings, sets the flag, echoes the mode with its Off/On label and redraws.
 * ResolveCount maps any stored value other than 0 or 1 to 0 for display and for the parameterless
 * RunSdi, without writing.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Switch wrapper <c>sdi</c> (on/off).
/// Prompt default is the saved SDI mode: Off (<c>0</c>) or On (<c>1</c>).
///
/// Prompt form: <c>SDI (0=Off, 1=On) &lt;0&gt;:</c> — bare ENTER reports current mode;
/// type 0 or 1 then ENTER (or an on/off switch name).
/// </summary>
public sealed class SdiCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SDI";

    public override void Start(CommandContext ctx)
    {
        // Reading through ResolveCount means opening the command never changes the stored mode.
        var count = ResolveCount(ctx.Settings);
        // Bracket form: ENTER alone reports the current SDI.
        Prompt = $"{Name} (0=Off, 1=On) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Whitespace-only replies count as ENTER and report the current mode.
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("SDI: dùng 0 (Off) hoặc 1 (On).");
            // Text that is neither a valid digit nor a switch word, such as "2" or "maybe", keeps
            // the prompt open.
            return CommandResult.Continue;
        }

        // SetSdi checks the range again before writing, so this path is safe to reach with any
        // count.
        return SetSdi(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SDI: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>ENTER alone — report without changing the stored value.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A stored mode outside 0..1 is reset to 0 before the report, but SdiLastRun is not
        // changed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only a recorded mode sets this, so a plain report never makes lastRun true.
        ctx.Settings.SdiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Apply SDI mode. Valid values are <c>0</c> (Off) and <c>1</c> (On); invalid
    /// inline values are rejected without changing the stored value.
    /// </summary>
    public static CommandResult SetSdi(int count, CommandContext ctx)
    {
        // Values other than 0 and 1 return Continue and leave SdiCount unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("SDI: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        ctx.Settings.SdiCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// ResolveCount always returns 0 or 1, so this overload always records a mode.
    /// </summary>
    public static CommandResult RunSdi(CommandContext ctx) => RunSdi(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSdi(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SDI: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        ctx.Settings.SdiCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any stored value other than 0 or 1, for example 3, becomes Off.
        if (!IsValidCount(settings.SdiCount))
            settings.SdiCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SdiCount))
            return DefaultCount;
        return settings.SdiCount;
    }

    /// <summary>
    /// Accepts <c>0</c> / <c>1</c> plus classic on/off switch literals
    /// (<c>Off</c>/<c>On</c>) as aliases for 0 / 1.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Switch words are checked before numbers, so "on" gives 1 without numeric parsing.
        if (TryParseSwitchName(t, out count))
            return true;

        // As a fallback, digits are parsed in the invariant culture first and then the current
        // culture; an overflowing value fails both.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool TryParseSwitchName(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // The comparisons ignore case, so "off", "OFF" and "oFf" all map to 0.
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Off", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        // "on" in any letter case maps to 1; any other word falls through to false.
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || t.Equals("On", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Human-readable mode label (Off / On).</summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "Off",
        1 => "On",
        _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>Reply body — digit with stable Off/On parenthetical.</summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (Off)",
        1 => "1 (On)",
        _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        // For example, with SdiCount 1 and a prior write, the status reads count=1 (On),
        // lastRun=true.
        var count = ResolveCount(settings);
        var run = settings.SdiLastRun ? "true" : "false";
        return $"SDI hiện tại: count={count} ({CountToLabel(count)}), lastRun={run}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        // For example, recording 0 echoes "SDI = 0 (Off).", because FormatCount adds the label
        // after the digit.
        return $"SDI = {FormatCount(count)}.";
    }
}
