/*
 * Holds the hatch background setting in DraftingSettings.HpbackgroundCount as 0 (None), 1 (Solid)
 * or 2 (Gradient), defaulting to 2. Typed input may be a number or one of the keywords NONE, OFF,
 * SOLID or GRADIENT. It is checked against 0..2, stored, and passed to Finish, which repairs an
 * out-of-range stored value, sets HpbackgroundLastRun, reports and redraws. Enter or blank input
 * only reports the current value, and the static Run overloads apply a value through the same
 * validate-and-Finish path without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpbackgroundCommand : CadCommandBase
{
    public override string Name => "HPBACKGROUND";
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override void Start(CommandContext ctx)
    {
        // A stored value outside 0..2 is shown in the prompt as the default 2.
        int f = ResolveCount(ctx.Settings);
        Prompt = $"HPBACKGROUND (0=None, 1=Solid, 2=Gradient, NONE/OFF/SOLID/GRADIENT) <{f}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // TryParseInput handles keywords and numbers, and the range check rejects anything else
        // before it can reach settings.
        if (!TryParseInput(t, out int newValue) || !IsValidCount(newValue))
        {
            ctx.Msg("HPBACKGROUND: dùng 0, 1, 2, NONE, OFF, SOLID, hoặc GRADIENT.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpbackgroundCount = newValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPBACKGROUND: đã hủy.");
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
        ctx.Settings.HpbackgroundLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so an invalid stored setting is replaced by 2 and marked as
    /// run.
    /// </summary>
    public static CommandResult RunHpbackground(CommandContext ctx)
        => RunHpbackground(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpbackground(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPBACKGROUND: dùng 0, 1, 2, NONE, OFF, SOLID, hoặc GRADIENT.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpbackgroundCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpbackgroundCount))
            settings.HpbackgroundCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.HpbackgroundCount) ? settings.HpbackgroundCount : DefaultCount;

    public static bool TryParseInput(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // NONE and OFF both map to 0, and keyword comparison ignores case, so "solid" gives 1.
        if (t.Equals("NONE", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
            t == "0") { count = 0; return true; }
        if (t.Equals("SOLID", StringComparison.OrdinalIgnoreCase) || t == "1") { count = 1; return true; }
        if (t.Equals("GRADIENT", StringComparison.OrdinalIgnoreCase) || t == "2") { count = 2; return true; }
        // Anything else is parsed as an integer, invariant culture first; "+2" parses to 2 and
        // passes, while "3" parses but fails the range check, returning false with count set to 3.
        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ||
                int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Combines number and name, so 1 gives "1 (Solid)"; FormatStatus instead uses FormatCountLabel
    /// for the bare name inside its own parentheses.
    /// </summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (None)",
        1 => "1 (Solid)",
        2 => "2 (Gradient)",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
        => $"HPBACKGROUND hiện tại: count={ResolveCount(settings)} ({FormatCountLabel(ResolveCount(settings))}), lastRun={(settings.HpbackgroundLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"HPBACKGROUND = {ResolveCount(settings)}.";

    static string FormatCountLabel(int count) => count switch
    {
        0 => "None",
        1 => "Solid",
        2 => "Gradient",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };
}
