/*
 * Reads and sets HPTRANSPARENCYMODE in the drafting settings, limited to 0 (Off) or 1 (On). Start
 * shows the current value. Enter or blank text reports it and completes. Other text is parsed as a
 * mode name or an integer; a valid result is stored and passed through Finish, which marks the
 * setting as run, reports the value and redraws. A stored value outside 0..1 reads as the default
 * 0 through ResolveCount, and EnsureDefaults overwrites it with 0.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// HPTRANSPARENCYMODE — hatch transparency mode: 0 = Off, 1 = On.
/// A common CAD system variable that controls hatch transparency determination.
/// </summary>
public sealed class HptransparencymodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "HPTRANSPARENCYMODE";

    public override void Start(CommandContext ctx)
    {
        // Using the resolved value means a corrupt stored value appears as 0 in the prompt.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"HPTRANSPARENCYMODE (0=Off, 1=On) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Unparsable text returns Continue, so the user can retype without restarting the command.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("HPTRANSPARENCYMODE: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        return SetHptransparencymode(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPTRANSPARENCYMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs the stored value: an out-of-range number is written back as 0
        // before the message is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful store. ReportCurrent never sets it.
        ctx.Settings.HptransparencymodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetHptransparencymode(int count, CommandContext ctx)
    {
        // Guards direct static callers, because OnText has already filtered through TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg("HPTRANSPARENCYMODE: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }
        ctx.Settings.HptransparencymodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Stores the resolved value again, so an invalid stored value becomes 0 and is recorded as a
    /// run.
    /// </summary>
    public static CommandResult RunHptransparencymode(CommandContext ctx) =>
        RunHptransparencymode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Performs the same validation and store as SetHptransparencymode.
    /// </summary>
    public static CommandResult RunHptransparencymode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPTRANSPARENCYMODE: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }
        ctx.Settings.HptransparencymodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HptransparencymodeCount))
            settings.HptransparencymodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HptransparencymodeCount))
            return DefaultCount;
        return settings.HptransparencymodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();

        // Text mode names
        if (TryParseModeName(trimmed, out count))
            return true;

        // Numeric string
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return IsValidCount(count);
        }

        return false;
    }

    /// <summary>Parse text name to count. Supports Off, On (case-insensitive). Returns false if unrecognized.</summary>
    public static bool TryParseModeName(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        if (trimmed.Equals("Off", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase)) { count = 0; return true; }
        if (trimmed.Equals("On", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase)) { count = 1; return true; }
        return false;
    }

    /// <summary>
    /// The range is inclusive at both ends, so the only accepted values are 0 and 1.
    /// </summary>
    public static bool IsValidCount(int count) =>
        count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Values with no label fall back to their number, so 5 gives "5".
    /// </summary>
    public static string CountToLabel(int count) =>
        count switch
        {
            0 => "Off",
            1 => "On",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };

    public static string FormatCount(int count) =>
        count switch
        {
            0 => "0 (Off)",
            1 => "1 (On)",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };

    public static string FormatStatus(DraftingSettings settings) =>
        $"HPTRANSPARENCYMODE hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.HptransparencymodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPTRANSPARENCYMODE = {FormatCount(ResolveCount(settings))} (có nơi khác đọc).";
}
