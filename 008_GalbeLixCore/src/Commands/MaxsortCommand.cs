/*
 * Runs an interactive command for ctx.Settings.MaxsortCount, valid from 0 to 32767, default 1000.
 * Typed text is parsed by TryParseCount, stored if in range, and finished by Finish, which sets
 * the last-run flag and redraws. Enter or blank text only reports. ResolveCount replaces an
 * out-of-range stored value with 1000 without storing it, while EnsureDefaults, run by
 * ReportCurrent and Finish, stores that default.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Utility — MAXSORT (giới hạn sắp xếp danh sách, 0–32767, mặc định 1000), lưu theo phiên.
/// </summary>
public sealed class MaxsortCommand : CadCommandBase
{
    public const int DefaultCount = 1000;
    public const int MinCount = 0;
    public const int MaxCount = 32767;

    public override string Name => "MAXSORT";

    public override void Start(CommandContext ctx)
    {
        // A stored 40000 shows as <1000> in the prompt, but the setting stays 40000 until it is
        // repaired.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MAXSORT (giới hạn sắp xếp danh sách 0–32767) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // "32768" parses as an int but fails the range check, so this returns Continue and does
        // not change the setting.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("MAXSORT: giới hạn sắp xếp danh sách phải là số nguyên từ 0 đến 32767.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxsortCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MAXSORT: đã hủy.");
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
        // Only the Finish path sets this flag.
        ctx.Settings.MaxsortLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With a stored 40000, ResolveCount gives 1000, which passes validation and is written back
    /// before Finish.
    /// </summary>
    public static CommandResult RunMaxsort(CommandContext ctx)
        => RunMaxsort(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMaxsort(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MAXSORT: giới hạn sắp xếp danh sách phải là số nguyên từ 0 đến 32767.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxsortCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxsortCount))
        {
            settings.MaxsortCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxsortCount))
        {
            return DefaultCount;
        }

        return settings.MaxsortCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // The invariant culture is tried first, then the current one. Both use
        // NumberStyles.Integer, which accepts a sign and surrounding white space but not group
        // separators.
        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"MAXSORT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MaxsortLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MAXSORT = {ResolveCount(settings)}.";
}
