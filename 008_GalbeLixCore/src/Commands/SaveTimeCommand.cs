using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SAVETIME system variable — autosave interval in minutes.
/// <list type="bullet">
///   <item>Type integer ≥ 0 → value stored and echoed; 0 turns autosave off.</item>
///   <item>Negative or non-integer input → message and reprompt.</item>
///   <item>Enter → keeps the current value and exits.</item>
/// </list>
/// </summary>
public sealed class SaveTimeCommand : CadCommandBase
{
    public override string Name => "SAVETIME";

    public override void Start(CommandContext ctx)
    {
        // Zero means autosave is off, and FormatSaveTime shows it that way.
        int currentTime = ctx.Settings.SaveTime;
        this.Prompt =
            $"SAVETIME (khoảng autosave phút ≥ 0, 0=tắt):";
        ctx.Msg("SAVETIME hiện tại: " + FormatSaveTime(currentTime));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        //  Integer-only (Invariant then current culture), reject negative,
        //  record on valid.
        string t = text.Trim();
        // An empty line stays in the command, while Enter completes it; the two paths behave
        // differently.
        if (string.IsNullOrEmpty(t)) return CommandResult.Continue;

        // The second parse uses the current culture, so digits written in the local format are
        // accepted too.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int val)
            && !int.TryParse(t, out val))
        {
            ctx.Msg("SAVETIME: nhập số nguyên (≥ 0).");
            return CommandResult.Continue;
        }
        // Zero is allowed and turns autosave off; there is no upper limit.
        if (val < 0)
        {
            ctx.Msg("SAVETIME: giá trị phải ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.SaveTime = val;
        ctx.Msg("SAVETIME: " + FormatSaveTime(val));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        //  Enter keeps the current value and exits the command.
        return CommandResult.Completed;
    }

    public static string FormatSaveTime(int saveTime)
        => saveTime == 0 ? "0 (tắt autosave)" : saveTime.ToString(CultureInfo.InvariantCulture) + " phút";
}
