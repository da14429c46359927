/*
 * Stores and reports the ANGDIR setting on the DraftingSettings held by the command context, as
 * the integer 0 or 1 labelled counterclockwise or clockwise. Start shows the prompt and the
 * current status. Enter only reports, while typed text is parsed by TryParseCount and passed to
 * SetAngdir. Each path that changes the value stores it and then calls Finish, which repairs an
 * out-of-range stored value, sets AngdirLastRun, prints the recorded value and requests a redraw.
 * Reads use ResolveCount, so an invalid stored value is shown as the default without being written
 * back.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AngdirCommand : CadCommandBase
{
    /// <summary>
    /// The default sits at the low end of the range, so a repaired or fallback value reads as 0
    /// (CCW).
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;

    public const int MaxCount = 1;

    public override string Name => "ANGDIR";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored 5 appears here as <0>.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"ANGDIR (0=CCW, 1=CW) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank or whitespace-only input acts like Enter and just reports the current value.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("ANGDIR: dùng 0 (CCW) hoặc 1 (CW).");
            // Continue keeps the command open so the user can retype after an invalid entry.
            return CommandResult.Continue;
        }

        return SetAngdir(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANGDIR: đã hủy.");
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
        // Runs after the new value is stored; EnsureDefaults here only matters if the stored value
        // is out of range.
        ctx.Settings.AngdirLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAngdir(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ANGDIR: dùng 0 (CCW) hoặc 1 (CW).");
            return CommandResult.Continue;
        }

        ctx.Settings.AngdirCount = count;
        return Finish(ctx);
    }

    public static CommandResult RunAngdir(CommandContext ctx)
        => RunAngdir(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAngdir(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ANGDIR: dùng 0 (CCW) hoặc 1 (CW).");
            return CommandResult.Continue;
        }

        ctx.Settings.AngdirCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AngdirCount))
            settings.AngdirCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.AngdirCount) ? settings.AngdirCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        // On a false return, count may still hold a parsed value: "5" parses but fails the range
        // check, so this returns false with count = 5.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Direction names are tried before numbers and match in any case, so "cw" yields 1 and
        // "CounterClockwise" yields 0.
        if (TryParseDirectionName(trimmed, out count))
            return true;

        // Invariant culture is tried first, then the current culture. Both allow surrounding
        // whitespace and a leading sign, so "+1" gives 1.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool TryParseDirectionName(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        if (trimmed.Equals("CCW", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("CounterClockwise", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Counterclockwise", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (trimmed.Equals("CW", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Clockwise", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Values outside 0–1 fall through to their invariant-culture digits, for example 3 becomes
    /// "3".
    /// </summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "CCW",
        1 => "CW",
        _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    public static string FormatCount(int count) => count switch
    {
        0 => "0 (CCW)",
        1 => "1 (CW)",
        _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// With AngdirCount = 1 after a run, this reads "count=1 (CW), lastRun=true". An out-of-range
    /// stored count prints as 0 (CCW).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"ANGDIR hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.AngdirLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => "ANGDIR = " + FormatCount(ResolveCount(settings)) +
           " (chiều đo góc khi hiện ra, cùng ANGBASE và AUPREC).";
}
