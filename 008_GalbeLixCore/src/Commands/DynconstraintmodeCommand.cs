/*
 * Reads and updates a 0–1 setting in DraftingSettings.DynconstraintmodeCount, and sets
 * DynconstraintmodeLastRun whenever a value is applied. Typed input goes Start → OnText →
 * TryParseCount → Finish. The static RunDynconstraintmode overloads take the same validate, store
 * and Finish path without any text parsing. Enter or blank text only reports the status through
 * ReportCurrent. ResolveCount substitutes DefaultCount for an out-of-range stored value without
 * writing it. EnsureDefaults, called by ReportCurrent and Finish, writes that default back into
 * the settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DYNCONSTRAINTMODE updates <see cref="DraftingSettings.DynconstraintmodeCount"/> and
/// <see cref="DraftingSettings.DynconstraintmodeLastRun"/>.
/// </summary>
public sealed class DynconstraintmodeCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount must stay inside MinCount..MaxCount, because ResolveCount and EnsureDefaults
    /// return or store it without checking it again.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DYNCONSTRAINTMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DYNCONSTRAINTMODE (ràng buộc động 0–1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, so null or blank input falls back to OnEnter, which only
        // reports the status and completes.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DYNCONSTRAINTMODE: ràng buộc động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // TryParseCount has already range-checked count, so it is stored directly. Finish then
        // normalizes the settings, marks LastRun and redraws.
        ctx.Settings.DynconstraintmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNCONSTRAINTMODE: đã hủy.");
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
        // LastRun is set only on this path, so it records that a value was applied, not that the
        // status was merely viewed.
        ctx.Settings.DynconstraintmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the effective value. For example, a stored 5 resolves to DefaultCount 1, which is
    /// then stored and marks LastRun.
    /// </summary>
    public static CommandResult RunDynconstraintmode(CommandContext ctx) =>
        RunDynconstraintmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDynconstraintmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNCONSTRAINTMODE: ràng buộc động phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DynconstraintmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DynconstraintmodeCount))
            settings.DynconstraintmodeCount = DefaultCount;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults. The prompt and status text use it, so formatting
    /// never changes the settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DynconstraintmodeCount))
            return DefaultCount;
        return settings.DynconstraintmodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // If both cultures fail, TryParse leaves count at 0 and the method returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A number that parses but is out of range, such as "2", returns false while count still
        // holds 2. Callers must ignore count whenever the result is false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DYNCONSTRAINTMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DynconstraintmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DYNCONSTRAINTMODE = {ResolveCount(settings)}.";
}
