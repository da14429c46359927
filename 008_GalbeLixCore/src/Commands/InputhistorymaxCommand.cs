/*
 * Stores the INPUTHISTORYMAX integer in DraftingSettings, accepting only 0 to 50 and falling back
 * to 20 when the stored value is out of range. Typed input flows from Start through OnText or
 * OnEnter. The static Run overloads give callers a direct path. Both paths validate with
 * IsValidCount and end in Finish, which repairs the setting, sets InputhistorymaxLastRun, prints
 * the value and redraws. Display goes through ResolveCount, which substitutes the default without
 * writing it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Thiết lập INPUTHISTORYMAX (0-50). Start/Finish/Cancel pattern.</summary>
public sealed class InputhistorymaxCommand : CadCommandBase
{
    public const int DefaultCount = 20;
    public const int MinCount = 0;
    public const int MaxCount = 50;

    public override string Name => "INPUTHISTORYMAX";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so a stored 99 appears as <20> while the setting
        // itself still holds 99.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"INPUTHISTORYMAX (số lịch sử nhập 0-50) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Empty input only reports. It repairs an invalid stored count but leaves the last-run flag as
    /// it was.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // Unparsable text and an out-of-range number such as 51 both land here, and the stored
        // count is left unchanged.
        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("INPUTHISTORYMAX: số lịch sử nhập phải là số nguyên từ 0 đến 50.");
            return CommandResult.Continue;
        }

        ctx.Settings.InputhistorymaxCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INPUTHISTORYMAX: đã hủy.");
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
        ctx.Settings.InputhistorymaxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so an invalid stored count becomes 20 and the last-run flag
    /// is set without any typed input.
    /// </summary>
    public static CommandResult RunInputhistorymax(CommandContext ctx)
        => RunInputhistorymax(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunInputhistorymax(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("INPUTHISTORYMAX: số lịch sử nhập phải là số nguyên từ 0 đến 50.");
            return CommandResult.Continue;
        }

        ctx.Settings.InputhistorymaxCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputhistorymaxCount))
            settings.InputhistorymaxCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputhistorymaxCount))
            return DefaultCount;
        return settings.InputhistorymaxCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var normalized = input.Trim();
        // Invariant culture is tried before the current culture. NumberStyles.Integer accepts
        // surrounding whitespace and a sign, so "-3" parses and is then rejected by the range
        // check.
        if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(normalized, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"INPUTHISTORYMAX hiện tại: count={ResolveCount(settings)}, lastRun={(settings.InputhistorymaxLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"INPUTHISTORYMAX = {ResolveCount(settings)}.";
}
