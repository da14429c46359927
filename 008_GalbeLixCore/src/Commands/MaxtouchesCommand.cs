/*
 * Runs an interactive command for ctx.Settings.MaxtouchesCount, valid from 0 to 10, default 0.
 * Typed text is parsed, checked against that range and stored, and Finish then sets the last-run
 * flag, sends the recorded value and redraws. Enter or blank text only reports. ResolveCount
 * replaces an out-of-range stored value with 0 without writing it, and EnsureDefaults writes it
 * back before ReportCurrent or Finish format their messages.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting — MAXTOUCHES (số điểm chạm tối đa, 0–10, mặc định 0), lưu theo phiên.
/// </summary>
public sealed class MaxtouchesCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 10;

    public override string Name => "MAXTOUCHES";

    public override void Start(CommandContext ctx)
    {
        // A stored 12 is shown as <0> here but stays 12 until a report or Finish repairs it.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MAXTOUCHES (số điểm chạm tối đa 0-10) <{count}>:";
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

        // "11" and negative numbers parse but fail the range check and return Continue, so the
        // command waits for new input.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("MAXTOUCHES: số điểm chạm tối đa phải là số nguyên từ 0 đến 10.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxtouchesCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MAXTOUCHES: đã hủy.");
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
        // ReportCurrent never sets this flag; only Finish does.
        ctx.Settings.MaxtouchesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes the resolved value back. A stored 12 becomes 0, which is valid, before Finish runs.
    /// </summary>
    public static CommandResult RunMaxtouches(CommandContext ctx)
        => RunMaxtouches(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMaxtouches(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MAXTOUCHES: số điểm chạm tối đa phải là số nguyên từ 0 đến 10.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxtouchesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxtouchesCount))
        {
            settings.MaxtouchesCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxtouchesCount))
        {
            return DefaultCount;
        }

        return settings.MaxtouchesCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // The invariant culture is tried before the current culture. NumberStyles.Integer allows
        // white space and a sign but rejects group separators and numbers outside int range.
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
        => $"MAXTOUCHES hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MaxtouchesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MAXTOUCHES = {ResolveCount(settings)}.";
}
