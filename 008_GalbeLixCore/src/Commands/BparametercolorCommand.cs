/*
 * Stores the color index for block parameters in DraftingSettings.BparametercolorCount and accepts
 * values 0 to 257, where 256 means BYLAYER and 257 means ByBlock. Both the typed input path and
 * RunBparametercolor validate, write the value and end in Finish. Finish repairs an invalid stored
 * value, sets BparametercolorLastRun, reports and redraws. ResolveCount falls back to DefaultCount
 * without touching the settings, whereas EnsureDefaults writes that fallback back.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BPARAMETERCOLOR — màu cho Block Parameters (trong BEDIT).
/// Ghi <see cref="DraftingSettings.BparametercolorCount"/>; không kích hoạt dialog động BEDIT.
/// </summary>
public sealed class BparametercolorCommand : CadCommandBase
{
    /// <summary>
    /// MaxCount and ByBlock share the value 257, so ByBlock is the highest accepted value.
    /// </summary>
    public const int DefaultCount = 7;
    public const int MinCount = 0;
    public const int MaxCount = 257;
    public const int ByBlock = 257;

    public override string Name => "BPARAMETERCOLOR";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"BPARAMETERCOLOR parameter color <{current}> (ACI 0-255, 256=BYLAYER, 257=ByBlock / BYBLOCK / tên màu):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Blank input acts like Enter and only reports the current value. Unparseable input keeps the
    /// command open for another try.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text?.Trim() ?? "";
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("BPARAMETERCOLOR: chỉ số ACI phải 0–255, 256 (BYLAYER), 257 (ByBlock), hoặc tên màu hợp lệ.");
            return CommandResult.Continue;
        }

        ctx.Settings.BparametercolorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BPARAMETERCOLOR: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Repairs an invalid stored value before reporting, and completes without setting
    /// BparametercolorLastRun.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BparametercolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBparametercolor(CommandContext ctx) =>
        RunBparametercolor(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Validates before writing, so an out-of-range count leaves the settings unchanged and returns
    /// Continue.
    /// </summary>
    public static CommandResult RunBparametercolor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BPARAMETERCOLOR: chỉ số ACI phải 0–255, 256 (BYLAYER), 257 (ByBlock), hoặc tên màu hợp lệ.");
            return CommandResult.Continue;
        }

        ctx.Settings.BparametercolorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BparametercolorCount))
            settings.BparametercolorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.BparametercolorCount)
            ? settings.BparametercolorCount
            : DefaultCount;

    /// <summary>
    /// The BYBLOCK keyword maps to 257. Once AciColor.TryParse accepts the text, its result alone
    /// decides. Only when it does not is the text read as an integer, first in invariant and then
    /// in current culture, and then range-checked. The out value is meaningful only when true is
    /// returned.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        if (trimmed.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
        {
            count = ByBlock;
            return true;
        }

        if (AciColor.TryParse(trimmed, out count, out _))
            return IsValidCount(count);

        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Zero is labelled BYBLOCK and 257 is labelled ByBlock. Every other value, including 256, is
    /// described by AciColor.Describe.
    /// </summary>
    public static string FormatBparametercolorLabel(int count) =>
        count switch
        {
            0 => "BYBLOCK (0)",
            ByBlock => "257 (ByBlock)",
            _ => AciColor.Describe(count)
        };

    /// <summary>
    /// Shows the resolved value, so an invalid stored count prints as DefaultCount.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"BPARAMETERCOLOR hiện tại: count={ResolveCount(settings)} {FormatBparametercolorLabel(ResolveCount(settings))}, lastRun={(settings.BparametercolorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"BPARAMETERCOLOR = {ResolveCount(settings)}.";
}
