/*
 * Runs an interactive command for ctx.Settings.MaxobjmemCount, valid from 0 to 1000000, default 0.
 * Typed text is parsed and range-checked, then stored, and Finish records the run and redraws.
 * Enter or blank text only reports the state. Reads use ResolveCount, which replaces an
 * out-of-range stored value with 0 without writing it. EnsureDefaults writes that default back and
 * is called by ReportCurrent and Finish before they format.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// System — MAXOBJMEM (bộ nhớ đối tượng tối đa, 0–1000000, mặc định 0), lưu theo phiên.
/// </summary>
public sealed class MaxobjmemCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1000000;

    public override string Name => "MAXOBJMEM";

    public override void Start(CommandContext ctx)
    {
        // A stored 2000000 resolves to 0 for the prompt, while the setting keeps 2000000 until a
        // report or Finish.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"MAXOBJMEM (bo nho doi tuong toi da 0-1000000) <{count}>:";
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

        // Input such as "1000001" or "-1" parses but fails the range check and returns Continue,
        // so the user can retype.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("MAXOBJMEM: bo nho doi tuong toi da phải là số nguyên từ 0 đến 1000000.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxobjmemCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MAXOBJMEM: đã hủy.");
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
        // Only Finish sets this flag; ReportCurrent leaves it as it is.
        ctx.Settings.MaxobjmemLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes back the resolved value. A stored 2000000 becomes 0 here before Finish runs.
    /// </summary>
    public static CommandResult RunMaxobjmem(CommandContext ctx)
        => RunMaxobjmem(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMaxobjmem(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MAXOBJMEM: bo nho doi tuong toi da phải là số nguyên từ 0 đến 1000000.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxobjmemCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxobjmemCount))
        {
            settings.MaxobjmemCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MaxobjmemCount))
        {
            return DefaultCount;
        }

        return settings.MaxobjmemCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // The current culture is tried only if the invariant parse fails. NumberStyles.Integer
        // rejects group separators, so "1,000" fails both attempts.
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
        => $"MAXOBJMEM hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MaxobjmemLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MAXOBJMEM = {ResolveCount(settings)}.";
}
