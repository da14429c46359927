/*
 * Records and reports a 0/1 switch in DraftingSettings.TexteditmodeCount, defaulting to 0. No
 * CadText is touched in this file. ResolveCount reads the stored value and maps anything outside
 * 0..1 to DefaultCount without writing it. EnsureDefaults, called by ReportCurrent and Finish,
 * writes that default back. Typed input goes TryParseCount → store → Finish, which sets
 * TexteditmodeLastRun and redraws. Enter only reports.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TEXTEDITMODE</c>: bật/tắt chế độ "chọn khung Multi-line vào chế độ sửa chữ".
/// Chỉ lưu cờ vào <see cref="DraftingSettings"/>, không đụng vào CadText.Content
/// của Multi-line đã tồn tại.
/// </summary>
public sealed class TexteditmodeCommand : CadCommandBase
{
    /// <summary>
    /// Off unless 1 is stored. Invalid stored values also resolve to this.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TEXTEDITMODE";

    public override void Start(CommandContext ctx)
    {
        var settings = ctx.Settings;
        var current = ResolveCount(settings);
        // The prompt shows the resolved value, for example <0> when the stored value is -4.
        Prompt = $"TEXTEDITMODE (chế độ sửa chữ 0-1) <{current}>:";
        ctx.Msg(FormatStatus(settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            // Whitespace-only input is treated as Enter.
            return OnEnter(ctx);
        }

        if (!TryParseCount(t, out var parsed))
        {
            ctx.Msg("TEXTEDITMODE: chế độ sửa chữ phải là số nguyên từ 0 đến 1.");
            // Rejected input returns Continue, so the prompt stays active.
            return CommandResult.Continue;
        }

        // The parsed value is already within 0..1 at this point.
        ctx.Settings.TexteditmodeCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTEDITMODE: đã hủy.");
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
        // Reporting alone does not set LastRun; only storing a value through Finish does.
        ctx.Settings.TexteditmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With no argument, the resolved value is stored again and LastRun is set. A stored 9 becomes
    /// 0.
    /// </summary>
    public static CommandResult RunTexteditmode(CommandContext ctx)
        => RunTexteditmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTexteditmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TEXTEDITMODE: chế độ sửa chữ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TexteditmodeCount = count;
        // Only reached for a valid count, so Finish's EnsureDefaults makes no change here.
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TexteditmodeCount))
        {
            // Writes the default into settings so that later direct reads of the property see a
            // valid value.
            settings.TexteditmodeCount = DefaultCount;
        }
    }

    /// <summary>
    /// Read-only: unlike EnsureDefaults, this never writes to settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.TexteditmodeCount)
            ? settings.TexteditmodeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // A failed int.TryParse resets count to 0 regardless of this starting value.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Invariant culture first, then current culture. NumberStyles.Integer allows whitespace
        // and a leading sign.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number outside 0..1 returns false but stays in count, for example "2" gives count 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        // The booleans are spelled in lowercase by hand, not through bool.ToString.
        return $"TEXTEDITMODE hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.TexteditmodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"TEXTEDITMODE = {ResolveCount(settings)}.";
    }
}
