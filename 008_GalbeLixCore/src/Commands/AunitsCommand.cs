/*
 * Keeps the angle-unit style (0–4) in DraftingSettings.AunitsCount and reports it. Only the
 * setting is stored. AuprecCommand.DinhDangGoc reads it through ResolveCount when it formats
 * angles: 1 gives degrees/minutes/seconds, 2 grads, 3 radians, and 4 the N/S…E/W form that skips
 * ANGBASE and ANGDIR. Any other value gives decimal degrees. Input flows Start → OnText/OnEnter →
 * Finish, which sets AunitsLastRun and redraws so displayed angles pick up the change.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>AUNITS</c> – kiểu hiển thị đơn vị góc.
///
/// AutoCAD dùng AUNITS để chọn kiểu đọc đơn vị góc:
///   0 = độ thập phân
///   1 = độ/phút/giây
///   2 = grad
///   3 = radian
///   4 = surveyor's units
///
/// Lệnh này chỉ lưu thiết lập hiển thị; cách tính góc không đổi. Góc hiện ra
/// được định dạng theo AUNITS cùng AUPREC, ANGBASE và ANGDIR
/// (xem <see cref="AuprecCommand.DinhDangGoc"/>).
/// </summary>
public sealed class AunitsCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 4;

    public override string Name => "AUNITS";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        // Shows the resolved value, so an invalid stored style appears as 0.
        Prompt = $"AUNITS (đơn vị góc 0–4) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input counts as blank and just reports the current style.
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out int count))
        {
            ctx.Msg($"AUNITS: đơn vị góc phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Continue keeps the command waiting for a valid style.
            return CommandResult.Continue;
        }

        ctx.Settings.AunitsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUNITS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Viewing also resets an out-of-range stored style to 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AunitsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        // The redraw refreshes angles already on screen in the new style.
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAunits(CommandContext ctx)
    {
        // The resolved value is always 0–4, so this always stores and finishes.
        return RunAunits(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunAunits(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"AUNITS: đơn vị góc phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AunitsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AunitsCount))
            settings.AunitsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // Same fallback the angle formatter relies on: a stored 9 formats as decimal degrees while
        // settings keep 9.
        if (!IsValidCount(settings.AunitsCount))
            return DefaultCount;
        return settings.AunitsCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // On failure int.TryParse leaves count at 0, but the method returns false before it can be
        // used.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // In-range check after parsing: "5" parses but is rejected.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"AUNITS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AunitsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        // The recorded message names the other settings the formatter combines with this style.
        return $"AUNITS = {ResolveCount(settings)} (áp cho góc hiện ra ở DIST, MEASUREGEOM và thanh toạ độ, cùng AUPREC, ANGBASE và ANGDIR).";
    }
}
