/*
 * Keeps a 0/1 thumbnail switch in DraftingSettings.ThumbnailCount. TryParseCount accepts
 * Off/No/On/Yes or the digits 0 and 1, and SetThumbnail stores the value and calls Finish. Finish
 * repairs an invalid stored value, marks ThumbnailLastRun, reports and redraws. Reads go through
 * ResolveCount, which substitutes 1 for anything outside 0 to 1 without writing it back;
 * EnsureDefaults is what writes that fallback into settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// THUMBNAIL — tạo hoặc bỏ thumbnail cho bản vẽ.
///
/// <para>
/// Chỉ nhận On/Off (và số 1/0) rồi ghi nhận <see cref="DraftingSettings.ThumbnailCount"/>.
/// </para>
/// </summary>
public sealed class ThumbnailCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định (On = 1) nếu giá trị đã lưu không hợp lệ.</summary>
    public const int DefaultCount = 1;

    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "THUMBNAIL";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"THUMBNAIL (0=Off, 1=On) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Blank input behaves like Enter and only reports the status.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count)) {
            ctx.Msg("THUMBNAIL: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        return SetThumbnail(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("THUMBNAIL: đã hủy.");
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
        ctx.Settings.ThumbnailLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetThumbnail(int count, CommandContext ctx)
    {
        // SetThumbnail is public and may receive numbers that never passed TryParseCount, so the
        // range is checked again.
        if (!IsValidCount(count)) {
            ctx.Msg("THUMBNAIL: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        ctx.Settings.ThumbnailCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-records the current resolved value. A stored invalid value such as 5 is written back as
    /// 1, and ThumbnailLastRun is set.
    /// </summary>
    public static CommandResult RunThumbnail(CommandContext ctx) => RunThumbnail(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunThumbnail(int count, CommandContext ctx)
    {
        if (!IsValidCount(count)) {
            ctx.Msg("THUMBNAIL: dùng 0 (Off) hoặc 1 (On).");
            return CommandResult.Continue;
        }

        ctx.Settings.ThumbnailCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes the fallback into settings: a stored 5 or -1 becomes 1.
        if (!IsValidCount(settings.ThumbnailCount))
            settings.ThumbnailCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ThumbnailCount) ? settings.ThumbnailCount : DefaultCount;

    /// <summary>
    /// Chấp nhận `0/1` hoặc tên `Off` / `On` (hoặc No/Yes cho tiện nhập).
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string s = input.Trim();

        // Names are checked before numbers. When no name matches, the numeric parse below
        // overwrites count.
        if (TryParseModeName(s, out count)) return true;

        // Tries the invariant culture, then the current culture. NumberStyles.Integer allows
        // surrounding whitespace and a leading sign, so "+1" gives 1, while "2" parses but fails
        // the 0 to 1 range.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count)) return false;

        return IsValidCount(count);
    }

    public static bool TryParseModeName(string input, out int count)
    {
        // count is 1 whenever no name matches, though TryParseCount then overwrites it with its
        // own parse.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string s = input.Trim();

        if (s.Equals("Off", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("No", StringComparison.OrdinalIgnoreCase)) {
            count = 0;
            return true;
        }

        if (s.Equals("On", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("Yes", StringComparison.OrdinalIgnoreCase)) {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>Nhãn <c>Off</c> / <c>On</c>.</summary>
    public static string CountToLabel(int count) => count switch {
        0 => "Off",
        1 => "On",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatCount(int count) => count switch {
        0 => "0 (Off)",
        1 => "1 (On)",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Both fields go through ResolveCount, so a stored 5 shows as 1 (On) even before
    /// EnsureDefaults repairs it.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"THUMBNAIL hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), " +
           $"lastRun={(settings.ThumbnailLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => "THUMBNAIL = " + FormatCount(ResolveCount(settings)) + ".";
}
