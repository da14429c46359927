/*
 * Manages the INPUTSEARCHOPTIONFLAGS integer in DraftingSettings, accepting 0 to 255 and using 15
 * whenever the stored value falls outside that range. The command cycle is Start, which prompts
 * with the resolved value, then OnText or OnEnter. OnCancel only prints a message before the base
 * cancel. Static helpers serve both the command and external callers. TryParseCount and
 * IsValidCount decide acceptance, EnsureDefaults and ResolveCount handle invalid stored values,
 * and Finish marks InputsearchoptionflagsLastRun, reports and redraws.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Thiết lập INPUTSEARCHOPTIONFLAGS (0-255). Start/Finish/Cancel pattern.</summary>
public sealed class InputsearchoptionflagsCommand : CadCommandBase
{
    public const int DefaultCount = 15;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override string Name => "INPUTSEARCHOPTIONFLAGS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"INPUTSEARCHOPTIONFLAGS (inputsearchoptionflags 0-255) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is turned into an empty string before trimming, so a null reply behaves like Enter
        // instead of throwing.
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // For "256" parsing succeeds but the range check fails, which gives the same message as
        // non-numeric text.
        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("INPUTSEARCHOPTIONFLAGS: inputsearchoptionflags phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.InputsearchoptionflagsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INPUTSEARCHOPTIONFLAGS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Completed is returned in every case. The printed message comes from ResolveCount after any
    /// repair by EnsureDefaults.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.InputsearchoptionflagsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunInputsearchoptionflags(CommandContext ctx)
        => RunInputsearchoptionflags(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Counterpart to OnText for callers that already hold an int. 255 is accepted, while 256 or -1
    /// return Continue without writing.
    /// </summary>
    public static CommandResult RunInputsearchoptionflags(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("INPUTSEARCHOPTIONFLAGS: inputsearchoptionflags phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.InputsearchoptionflagsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputsearchoptionflagsCount))
            settings.InputsearchoptionflagsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InputsearchoptionflagsCount))
            return DefaultCount;
        return settings.InputsearchoptionflagsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var normalized = input.Trim();
        // The current-culture retry runs only when the invariant parse fails, so plain digits such
        // as "15" are always read the same way.
        if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(normalized, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// lastRun is printed straight from settings, so it shows whatever is stored until a Finish
    /// call sets it true.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"INPUTSEARCHOPTIONFLAGS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.InputsearchoptionflagsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"INPUTSEARCHOPTIONFLAGS = {ResolveCount(settings)}.";
}
