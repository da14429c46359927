/*
 * Stores a 0–1 integer in DraftingSettings.TableindicatorCount and changes no entity. Enter or
 * blank input only reports the stored state. A valid number is written and then passed to Finish,
 * which sets TableindicatorLastRun, prints the value and redraws. Stored values outside
 * MinCount..MaxCount read as DefaultCount through ResolveCount, and EnsureDefaults overwrites them
 * on report or finish.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TABLEINDICATOR — lưu <see cref="DraftingSettings.TableindicatorCount"/>, không sửa bản vẽ.
/// </summary>
public sealed class TableindicatorCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count falls outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TABLEINDICATOR";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TABLEINDICATOR (chỉ báo bảng 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Blank input is handled the same way as Enter.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Non-integers and out-of-range numbers such as "2" are both rejected. Settings stay
        // untouched and the result is Continue.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("TABLEINDICATOR: chỉ báo bảng phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The count must be written before Finish, because Finish reads it back to print it.
        ctx.Settings.TableindicatorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TABLEINDICATOR: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị đang lưu — không đổi.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đánh dấu lần chạy cuối — dùng sau khi đã set <see cref="DraftingSettings.TableindicatorCount"/>.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on every finish, even when the stored value did not change.
        ctx.Settings.TableindicatorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gán lại count hiện tại (0–1).</summary>
    public static CommandResult RunTableindicator(CommandContext ctx)
        => RunTableindicator(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// The parameterless overload passes the resolved count back in. A stored 5 resolves to 1, so 1
    /// is written and LastRun becomes true.
    /// </summary>
    public static CommandResult RunTableindicator(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TABLEINDICATOR: chỉ báo bảng phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.TableindicatorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes the repair into settings, e.g. a stored -3 becomes 1. ResolveCount only reads.
        if (!IsValidCount(settings.TableindicatorCount))
            settings.TableindicatorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TableindicatorCount))
            return DefaultCount;
        return settings.TableindicatorCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // Tries the invariant culture first, then the current culture.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // A parsed but out-of-range value returns false while count still holds it, e.g. "7" gives
        // false with count 7.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"TABLEINDICATOR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TableindicatorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"TABLEINDICATOR = {ResolveCount(settings)}.";
}
