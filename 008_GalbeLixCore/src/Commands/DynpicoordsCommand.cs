/*
 * Reads and updates DraftingSettings.DynpicoordsCount, an integer limited to 0–1, and sets
 * DynpicoordsLastRun once a value is applied. Typed input goes through TryParseCount and then
 * Finish. The static RunDynpicoords overloads validate an int and use the same Finish. Enter or
 * blank input only reports the status. ResolveCount shows 0 for an out-of-range stored value
 * without writing it. EnsureDefaults, called by ReportCurrent and Finish, stores that 0.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DYNPICOORDS updates <see cref="DraftingSettings.DynpicoordsCount"/> and
/// <see cref="DraftingSettings.DynpicoordsLastRun"/>.
/// </summary>
public sealed class DynpicoordsCommand : CadCommandBase
{
    /// <summary>
    /// The default is 0, the lower end of the range, so any invalid stored value is shown and
    /// repaired as 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DYNPICOORDS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DYNPICOORDS (tọa độ pointer input động 0=tương đối, 1=tuyệt đối) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, so null or blank input reaches OnEnter and only reports the
        // status.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DYNPICOORDS: tọa độ pointer input động phải là số nguyên từ 0 đến 1 (0=tương đối, 1=tuyệt đối).");
            return CommandResult.Continue;
        }

        // The range was already checked by TryParseCount, so count is stored directly before
        // Finish marks LastRun and redraws.
        ctx.Settings.DynpicoordsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNPICOORDS: đã hủy.");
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
        // LastRun is set only on this apply path. ReportCurrent never touches it.
        ctx.Settings.DynpicoordsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the effective value. For example, a stored 9 resolves to 0, which is then stored
    /// and marks LastRun.
    /// </summary>
    public static CommandResult RunDynpicoords(CommandContext ctx) =>
        RunDynpicoords(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDynpicoords(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNPICOORDS: tọa độ pointer input động phải là số nguyên từ 0 đến 1 (0=tương đối, 1=tuyệt đối).");
            return CommandResult.Continue;
        }

        ctx.Settings.DynpicoordsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DynpicoordsCount))
            settings.DynpicoordsCount = DefaultCount;
    }

    /// <summary>
    /// Read-only: the prompt and status text rely on it so that displaying them leaves the settings
    /// unchanged.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DynpicoordsCount))
            return DefaultCount;
        return settings.DynpicoordsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant culture first, current culture second. If both fail, the out value is 0 and
        // false is returned.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // Text such as "-1" parses but fails the 0–1 check. The method returns false while count
        // holds -1, so callers must not use count on false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DYNPICOORDS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DynpicoordsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DYNPICOORDS = {ResolveCount(settings)}.";
}
