/*
 * Reads and writes the 0/1 TRIMMODE value in DraftingSettings.TrimmodeCount, which FILLET and
 * CHAMFER consult. Interactive input arrives through OnText, while RunTrimmode offers the same
 * path for callers without a prompt. Both check the value with IsValidCount, store it and end in
 * Finish, which repairs defaults, sets TrimmodeLastRun, reports and redraws. A stored value
 * outside MinCount..MaxCount is read as DefaultCount by ResolveCount and is overwritten by
 * EnsureDefaults.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TRIMMODE</c> - AutoCAD-style persistent option that controls whether FILLET
/// and CHAMFER automatically trim their source geometry. 0 keeps the corner without
/// cutting the source entities; 1 trims them.
/// </summary>
public sealed class TrimmodeCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount must lie within MinCount..MaxCount, because ResolveCount and EnsureDefaults
    /// substitute it for any invalid stored value.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TRIMMODE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"TRIMMODE (chế độ trim 0=chuẩn 1=nhanh, ON/OFF) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var arg = (text ?? "").Trim();
        if (string.IsNullOrEmpty(arg))
            return OnEnter(ctx);

        if (!TryParseCount(arg, out var count))
        {
            ctx.Msg("TRIMMODE: dùng 0, 1, ON, hoặc OFF.");
            // Continue keeps the command open so the user can retype after the error.
            return CommandResult.Continue;
        }

        ctx.Settings.TrimmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TRIMMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Show the persisted trim mode without changing it.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark TRIMMODE as the last invoked command and report the current value.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The flag is only ever set to true here; nothing in this class clears it.
        ctx.Settings.TrimmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Apply the prompt default, or the provided controlled value.</summary>
    public static CommandResult RunTrimmode(CommandContext ctx)
        => RunTrimmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTrimmode(int count, CommandContext ctx)
    {
        // This repeats the parser's range check, since a programmatic caller can pass any int; for
        // example, 2 is refused and leaves the setting unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("TRIMMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.TrimmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, this writes the default back, so a stored 7 becomes 1 in settings.
        if (!IsValidCount(settings.TrimmodeCount))
            settings.TrimmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.TrimmodeCount) ? settings.TrimmodeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var str = input!.Trim();
        if (str.Equals("ON", StringComparison.OrdinalIgnoreCase) || str == "1")
        {
            count = 1;
            return true;
        }

        if (str.Equals("OFF", StringComparison.OrdinalIgnoreCase) || str == "0")
        {
            count = 0;
            return true;
        }

        // This is the numeric fallback after the literal 0/1 checks. Forms such as "+1" or "00"
        // parse to 1 or 0 and pass. "2" parses but fails IsValidCount, so the method returns false
        // with count left at 2.
        return (int.TryParse(str, NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out count)
                || int.TryParse(str, NumberStyles.Integer,
                                CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"TRIMMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TrimmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"TRIMMODE = {ResolveCount(settings)} (FILLET và CHAMFER dùng: 0 = không cắt tỉa).";
}
