/*
 * Keeps the block action bar color as a whole-number index from 0 to 257, with 257 reserved for
 * ByBlock, and lets the user read or set it at the prompt. TryParseCount accepts the BYBLOCK
 * keyword, anything AciColor.TryParse accepts, or a plain integer. An accepted value is stored
 * before Finish sets the last-run flag, reports and redraws. Status text labels the value through
 * FormatBactioncolorLabel. Enter or blank input only reports, and rejected input prints the
 * accepted forms and returns Continue.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>BACTIONCOLOR — action color of the block action bar (0-255 + 256 BYLAYER + 257 ByBlock). Settings-only stub. Default 7.</summary>
public sealed class BactioncolorCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used by ResolveCount and EnsureDefaults for any stored value outside 0–257.
    /// </summary>
    public const int DefaultCount = 7;
    public const int MinCount = 0;
    public const int MaxCount = 257;

    /// <summary>
    /// Same number as MaxCount, so the ByBlock code is the top of the valid range.
    /// </summary>
    public const int ByBlock = 257;

    public override string Name => "BACTIONCOLOR";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"BACTIONCOLOR action color <{current}> (ACI 0-257, 256=BYLAYER, 257=ByBlock / BYBLOCK / tên màu):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("BACTIONCOLOR: chỉ số ACI phải 0–255, 256 (BYLAYER), 257 (ByBlock), hoặc tên màu hợp lệ.");
            return CommandResult.Continue;
        }

        ctx.Settings.BactioncolorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BACTIONCOLOR: đã hủy.");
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
        ctx.Settings.BactioncolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Passes the resolved value, always within 0–257, so this overload always completes.
    /// </summary>
    public static CommandResult RunBactioncolor(CommandContext ctx)
        => RunBactioncolor(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunBactioncolor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BACTIONCOLOR: chỉ số ACI phải 0–255, 256 (BYLAYER), 257 (ByBlock), hoặc tên màu hợp lệ.");
            return CommandResult.Continue;
        }

        ctx.Settings.BactioncolorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BactioncolorCount))
        {
            settings.BactioncolorCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.BactioncolorCount) ? settings.BactioncolorCount : DefaultCount;

    /// <summary>
    /// Accepts ACI numbers "0"–"257" (256 BYLAYER, 257 ByBlock), "BYBLOCK" (257), or any color name
    /// accepted by <see cref="AciColor.TryParse"/>.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        // count starts at 7 but is overwritten by each parse attempt below, so on a false return
        // it need not hold the default.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();

        // The keyword is checked before AciColor.TryParse, so "byblock" in any letter case yields
        // 257.
        if (trimmed.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
        {
            count = ByBlock;
            return true;
        }

        // When AciColor.TryParse succeeds, its result must still fall within 0–257; the plain
        // integer parse runs only if it fails.
        if (AciColor.TryParse(trimmed, out count, out _))
        {
            return IsValidCount(count);
        }

        // Example: if AciColor.TryParse does not take "300", the integer parse gives 300, which
        // IsValidCount rejects.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>Hiển thị giá trị action color gồm chế độ BYBLOCK (0) / ByBlock (257) khi cần.</summary>
    public static string FormatBactioncolorLabel(int count)
        => count switch
        {
            0 => "BYBLOCK (0)",
            ByBlock => $"{count} (ByBlock)",
            _ => AciColor.Describe(count),
        };

    /// <summary>
    /// Prints the number and then its label: 257 shows "count=257 257 (ByBlock)", 0 shows "count=0
    /// BYBLOCK (0)", and other values use AciColor.Describe.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"BACTIONCOLOR hiện tại: count={ResolveCount(settings)} {FormatBactioncolorLabel(ResolveCount(settings))}, " +
           $"lastRun={(settings.BactioncolorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BACTIONCOLOR = {ResolveCount(settings)}.";
}
