/*
 * Holds the CMDACTIVE value as an integer limited to 0 or 1 in DraftingSettings.CmdactiveCount and
 * lets the user inspect or overwrite it. The value is only what is stored here; nothing in this
 * class checks whether a command is running. Typed input goes through TryParseCount and, if valid,
 * is stored and handed to Finish, while Enter or blank input just reports. Finish and
 * ReportCurrent both first replace an out-of-range stored value with DefaultCount. Finish then
 * sets CmdactiveLastRun, prints the new value and redraws.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CMDACTIVE — is a command running? 0–1 (GALBELIX_COMMAND_MAP row 3033).</summary>
public sealed class CmdactiveCommand : CadCommandBase
{
    public override string Name => "CMDACTIVE";

    /// <summary>
    /// Stored values outside 0..1 are read as 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CMDACTIVE (lệnh đang chạy 0=không 1=có, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("CMDACTIVE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // The value is written before Finish, so EnsureDefaults inside it sees a valid number and
        // keeps it.
        ctx.Settings.CmdactiveCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMDACTIVE: đã hủy.");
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
        ctx.Settings.CmdactiveLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the stored value. An invalid one, such as 7, resolves to 0 and is then written
    /// back before Finish.
    /// </summary>
    public static CommandResult RunCmdactive(CommandContext ctx) =>
        RunCmdactive(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCmdactive(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CMDACTIVE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmdactiveCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CmdactiveCount))
            settings.CmdactiveCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CmdactiveCount))
            return DefaultCount;
        return settings.CmdactiveCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // ON/OFF match in any case, and the exact strings "1" and "0" short-circuit. Anything else
        // falls through to integer parsing, where "+1" gives 1 but "3" fails.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            count = 1;
            return true;
        }

        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            count = 0;
            return true;
        }

        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ||
            int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return IsValidCount(count);
        }

        return false;
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Off/on label for 0 and 1; other numbers print as plain invariant digits.
    /// </summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // The on/off word comes from the resolved count, so an invalid stored 7 shows as 0 (off).
        return
            $"CMDACTIVE hiện tại: count={count} " +
            $"({(count == 1 ? "on" : "off")}), lastRun={(settings.CmdactiveLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"CMDACTIVE = {count}.";
    }
}
