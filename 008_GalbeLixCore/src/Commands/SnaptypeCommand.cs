/*
 * Stores the snap type as an integer in ctx.Settings.SnaptypeCount, accepting only 0 (Grid) and 1
 * (Polar). Typed input may be the number or one of the names G/GR/Grid and P/PO/Polar. Both
 * interactive text and the static RunSnaptype entry check the value, write it and then call
 * Finish, which repairs an out-of-range stored value, sets SnaptypeLastRun and redraws. Enter or
 * blank text only reports; it also resets an invalid stored value to 0 but leaves lastRun as it
 * was. Display paths use ResolveCount, which substitutes the default without writing it back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class SnaptypeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SNAPTYPE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount does not change settings, so an invalid stored value is shown here as 0 but
        // stays stored until a report or Finish runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SNAPTYPE (0=Grid, 1=Polar) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank text acts exactly like Enter: it reports and completes without changing the
            // count.
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("SNAPTYPE: dùng 0 (Grid) hoặc 1 (Polar).");
            return CommandResult.Continue;
        }

        return SetSnaptype(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SNAPTYPE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// This is the shared tail of every write path. By this point SnaptypeCount is already valid,
    /// so EnsureDefaults only matters when Finish is called directly.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SnaptypeLastRun = true;

        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSnaptype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SNAPTYPE: dùng 0 (Grid) hoặc 1 (Polar).");
            return CommandResult.Continue;
        }

        ctx.Settings.SnaptypeCount = count;
        return Finish(ctx);
    }

    /// <summary>Run-command path: validate count, persist into settings, report (no prompt).</summary>
    public static CommandResult RunSnaptype(CommandContext ctx)
    {
        // Re-saves the value currently in effect, so an invalid stored value becomes 0 and lastRun
        // is set to true even when the count itself does not change.
        return RunSnaptype(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>
    /// Same steps as SetSnaptype. For an invalid count nothing is written and Continue is returned,
    /// so the caller keeps waiting.
    /// </summary>
    public static CommandResult RunSnaptype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SNAPTYPE: dùng 0 (Grid) hoặc 1 (Polar).");
            return CommandResult.Continue;
        }

        ctx.Settings.SnaptypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SnaptypeCount))
        {
            settings.SnaptypeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SnaptypeCount)
            ? settings.SnaptypeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Names are checked before numbers and must match whole, ignoring case, so "gr" is
        // accepted but "Gri" is not.
        if (TryParseTypeName(trimmed, out count))
        {
            return true;
        }

        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but lies outside 0..1, such as "5", returns false while count holds
        // 5. Callers should use count only when the result is true.
        return IsValidCount(count);
    }

    /// <summary>Loại lưới: "G"/"GR"/"Grid" → 0; "P"/"PO"/"Polar" → 1.</summary>
    public static bool TryParseTypeName(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (trimmed.Equals("G", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("GR", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Grid", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (trimmed.Equals("P", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PO", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Polar", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string CountToLabel(int count)
    {
        // Out-of-range values fall back to their plain number instead of a label, since only 0 and
        // 1 have names.
        return count switch
        {
            0 => "Grid",
            1 => "Polar",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string FormatCount(int count)
    {
        return count switch
        {
            0 => "0 (Grid)",
            1 => "1 (Polar)",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Shows the value in effect, so a stored 7 prints as count=0 (Grid); lastRun prints as
        // lowercase true or false.
        return $"SNAPTYPE hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.SnaptypeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"SNAPTYPE = {FormatCount(ResolveCount(settings))} (SNAP dùng).";
    }
}
