/*
 * Holds the hatch color in DraftingSettings.HpcolorCount as an integer from 0 to 256, where 256
 * stands for ByLayer and is also the default. Input may be BYLAYER, a color accepted by
 * AciColor.TryParse, or a plain integer. The value is range-checked, stored and passed to Finish,
 * which repairs an out-of-range stored value, sets HpcolorLastRun, reports and redraws. Enter or
 * blank text only reports the current color, and the static Run overloads apply a value through
 * the same path.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpcolorCommand : CadCommandBase
{
    public override string Name => "HPCOLOR";
    public const int DefaultCount = 256;
    public const int MinCount = 0;
    public const int MaxCount = 256;
    /// <summary>
    /// ByLayer equals both MaxCount and DefaultCount, so the valid range ends at ByLayer and an
    /// invalid stored color falls back to it.
    /// </summary>
    public const int ByLayer = 256;

    public override void Start(CommandContext ctx)
    {
        int f = ResolveCount(ctx.Settings);
        Prompt = $"HPCOLOR hatch color <{f}> (ACI 0-255, 256=ByLayer / BYLAYER / tên màu):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out int newValue))
        {
            ctx.Msg("HPCOLOR: chỉ số ACI phải 0–255, 256 (ByLayer), hoặc tên màu hợp lệ.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpcolorCount = newValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPCOLOR: đã hủy.");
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
        ctx.Settings.HpcolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpcolor(CommandContext ctx)
        => RunHpcolor(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpcolor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPCOLOR: chỉ số ACI phải 0–255, 256 (ByLayer), hoặc tên màu hợp lệ.");
            return CommandResult.Continue;
        }
        ctx.Settings.HpcolorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpcolorCount))
            settings.HpcolorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.HpcolorCount) ? settings.HpcolorCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        // count starts at ByLayer, so blank input returns false with 256 in the out value.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // BYLAYER is checked before AciColor parsing, so it maps to 256 whatever AciColor would
        // make of it.
        if (t.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
        {
            count = ByLayer;
            return true;
        }
        // When AciColor.TryParse succeeds, its result is final: the range check alone decides and
        // integer parsing is not tried. Its third output is discarded.
        if (AciColor.TryParse(t, out count, out _)) return IsValidCount(count);
        // Only text that AciColor rejects reaches integer parsing; "300" parses but fails the
        // 0..256 check and returns false.
        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ||
                int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// 0 and 256 get fixed labels, and every other value is described by AciColor.Describe.
    /// </summary>
    public static string FormatHpcolorLabel(int count) => count switch
    {
        0 => "BYBLOCK (0)",
        256 => "256 (ByLayer)",
        _ => AciColor.Describe(count)
    };

    public static string FormatStatus(DraftingSettings settings)
        => $"HPCOLOR hiện tại: count={ResolveCount(settings)} {FormatHpcolorLabel(ResolveCount(settings))}, lastRun={(settings.HpcolorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"HPCOLOR = {ResolveCount(settings)} (HATCH dùng).";
}
