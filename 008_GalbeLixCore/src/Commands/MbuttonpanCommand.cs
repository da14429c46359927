/*
 * Runs an interactive command for ctx.Settings.MbuttonpanCount, which accepts only 0 or 1 and
 * defaults to 1. Typed text is parsed and range-checked, then stored, and Finish sets the last-run
 * flag, sends the recorded value and redraws. Enter or blank text only reports. ResolveCount
 * replaces an out-of-range stored value with 1 without writing it, while EnsureDefaults writes
 * that default back before ReportCurrent and Finish format their output.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Tiện ích — MBUTTONPAN (pan chuột giữa, 0–1, mặc định 1), lưu theo phiên.
/// </summary>
public sealed class MbuttonpanCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MBUTTONPAN";

    public override void Start(CommandContext ctx)
    {
        // A stored 7 is shown as <1> here, and the setting stays 7 until it is repaired.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MBUTTONPAN (pan chuột giữa 0-1) <{count}>:";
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

        // "2" and "-1" parse but fail the range check, so this returns Continue and leaves the
        // setting unchanged.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("MBUTTONPAN: pan chuột giữa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MbuttonpanCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MBUTTONPAN: đã hủy.");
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
        // Only Finish sets this flag; ReportCurrent does not touch it.
        ctx.Settings.MbuttonpanLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With a stored 7, ResolveCount gives 1, which passes validation and is stored before Finish.
    /// </summary>
    public static CommandResult RunMbuttonpan(CommandContext ctx)
        => RunMbuttonpan(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMbuttonpan(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MBUTTONPAN: pan chuột giữa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MbuttonpanCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MbuttonpanCount))
        {
            settings.MbuttonpanCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MbuttonpanCount))
        {
            return DefaultCount;
        }

        return settings.MbuttonpanCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // The invariant culture is tried first and the current culture only after it fails. Both
        // use NumberStyles.Integer, which accepts a sign and surrounding white space.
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
        => $"MBUTTONPAN hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MbuttonpanLastRun ? "true" : "false")}";

    /// <summary>
    /// Unlike its sibling commands, this recorded message adds extra text after the value.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"MBUTTONPAN = {ResolveCount(settings)} (vùng vẽ dùng).";
}
