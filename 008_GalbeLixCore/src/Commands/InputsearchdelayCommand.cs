/*
 * Validates and stores the INPUTSEARCHDELAY integer in DraftingSettings, allowing 0 to 10000 with
 * 300 as the fallback. User replies go through OnText, which trims and parses with TryParseCount.
 * It then either writes the value and calls Finish, or prints an error and returns Continue. The
 * static Run overloads follow the same validate-then-Finish route for callers that already hold a
 * number. ResolveCount feeds every prompt and message, and EnsureDefaults is the only place that
 * writes the fallback back into settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Thiết lập INPUTSEARCHDELAY (0-10000). Start/Finish/Cancel pattern.</summary>
public sealed class InputsearchdelayCommand : CadCommandBase
{
    public const int DefaultCount = 300;
    public const int MinCount = 0;
    public const int MaxCount = 10000;

    public override string Name => "INPUTSEARCHDELAY";

    public override void Start(CommandContext ctx)
    {
        // A stored value such as 20000 is shown as <300> here but stays in settings until
        // ReportCurrent or Finish runs EnsureDefaults.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"INPUTSEARCHDELAY (inputsearchdelay 0-10000) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("INPUTSEARCHDELAY: inputsearchdelay phải là số nguyên từ 0 đến 10000.");
            return CommandResult.Continue;
        }

        ctx.Settings.InputsearchdelayCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INPUTSEARCHDELAY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Returns Completed after reporting, so pressing Enter ends the command with the value
    /// unchanged unless it was invalid.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Runs after the new value is stored. EnsureDefaults here only matters when Finish is called
    /// directly with an invalid setting.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.InputsearchdelayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunInputsearchdelay(CommandContext ctx)
        => RunInputsearchdelay(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Rejects out-of-range numbers like 10001 with Continue and leaves settings untouched. The
    /// bounds are inclusive, so 0 and 10000 are both accepted.
    /// </summary>
    public static CommandResult RunInputsearchdelay(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("INPUTSEARCHDELAY: inputsearchdelay phải là số nguyên từ 0 đến 10000.");
            return CommandResult.Continue;
        }

        ctx.Settings.InputsearchdelayCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputsearchdelayCount))
            settings.InputsearchdelayCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputsearchdelayCount))
            return DefaultCount;
        return settings.InputsearchdelayCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var normalized = input.Trim();
        if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(normalized, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A parsed value outside 0 to 10000 still sits in count when false is returned.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"INPUTSEARCHDELAY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.InputsearchdelayLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"INPUTSEARCHDELAY = {ResolveCount(settings)}.";
}
