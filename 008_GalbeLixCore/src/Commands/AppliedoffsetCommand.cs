/*
 * Reads and sets one integer setting, AppliedoffsetCount, which is limited to 0–10000 with a
 * default of 0. Start prompts with the resolved value, Enter reports it, and valid typed text is
 * stored and then handed to Finish, which sets the last-run flag, prints the value and redraws.
 * ResolveCount and EnsureDefaults both treat any stored value outside the range as the default.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPLIEDOFFSET — applied offset 0-10000 (mặc định 0).
/// </summary>
public sealed class AppliedoffsetCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    /// <summary>
    /// Inclusive upper bound: 10000 is accepted and 10001 is rejected.
    /// </summary>
    public const int MaxCount = 10_000;

    public override string Name => "APPLIEDOFFSET";

    public override void Start(CommandContext ctx)
    {
        // Display only; the stored value is left as it is even when it is invalid.
        int n = ResolveCount(ctx.Settings);
        Prompt = $"APPLIEDOFFSET (applied offset 0-10000) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        // On failure the setting keeps its old value and the command returns Continue.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("APPLIEDOFFSET: applied offset phải là số nguyên từ 0 đến 10000.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppliedoffsetCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPLIEDOFFSET: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting writes the default back first, so a stored 12000 becomes 0 before it is shown.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The flag is set whenever Finish runs, whether or not the value changed.
        ctx.Settings.AppliedoffsetLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAppliedoffset(CommandContext ctx)
        => RunAppliedoffset(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAppliedoffset(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("APPLIEDOFFSET: applied offset phải là số nguyên từ 0 đến 10000.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppliedoffsetCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppliedoffsetCount))
            settings.AppliedoffsetCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppliedoffsetCount))
            return DefaultCount;

        return settings.AppliedoffsetCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();

        // Tries invariant culture and then the current culture. Text that overflows int, such as
        // "99999999999", fails both attempts and returns false.
        if (!int.TryParse(
                t,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                t,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        // When this returns false, count may still hold the parsed out-of-range number, not 0.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"APPLIEDOFFSET hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AppliedoffsetLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"APPLIEDOFFSET = {ResolveCount(settings)}.";
}
