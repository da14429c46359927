/*
 * Stores hatch transparency as two settings: an integer percentage 0–90 in HptransparencyCount,
 * and a kind flag in HptransparencyKind for None, ByLayer or ByBlock. OnText handles ByBlock
 * itself, writing count 0 and kind 2 and finishing without Finish. ByLayer and numbers go through
 * TryParseCount and Finish, whose message labels ByLayer when asked to. EnsureDefaults and
 * ResolveCount look only at the count, and ResolveKind maps any unknown kind to None, so both
 * fields must be written together to keep a consistent state. RunHptransparency re-applies stored
 * settings while keeping the kind.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting session HPTRANSPARENCY — non-negative integer hatch transparency (count 0–90) or `ByLayer`/`ByBlock` keyword.
/// Stored as HptransparencyCount + HptransparencyKind; ResolveCount returns 0 for ByLayer/ByBlock. Main-thread DI safe.
/// </summary>
public sealed class HptransparencyCommand : CadCommandBase
{
    /// <summary>
    /// Also the count stored for ByLayer and ByBlock, which is why ResolveCount gives 0 for them.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 90;

    public const string ByLayerToken = "ByLayer";
    public const string ByBlockToken = "ByBlock";

    /// <summary>
    /// Values for HptransparencyKind. Any other stored number reads as KindNone through
    /// ResolveKind.
    /// </summary>
    public const int KindNone = 0;
    public const int KindByLayer = 1;
    public const int KindByBlock = 2;

    /// <summary>Returns the effective kind: 0 = None, 1 = ByLayer, 2 = ByBlock. Defaults to 0 if out-of-range.</summary>
    public static int ResolveKind(DraftingSettings settings)
    {
        var k = settings.HptransparencyKind;
        return k is KindByLayer or KindByBlock ? k : KindNone;
    }

    public override string Name => "HPTRANSPARENCY";

    public override void Start(CommandContext ctx)
    {
        // The prompt default shows only the count, so a ByLayer or ByBlock setting appears as 0.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"HPTRANSPARENCY (0–90 % hoặc ByLayer, độ trong suốt hatch) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // ByBlock has no count semantics: write count 0 + kind=2 directly.
        var stripped = raw.TrimEnd('%').Trim();
        // Trailing percent signs are removed before the compare, so "byblock" and "ByBlock%" both
        // match. Skipping EnsureDefaults here is harmless because the count written is the valid
        // 0.
        if (stripped.Equals(ByBlockToken, StringComparison.OrdinalIgnoreCase))
        {
            ctx.Settings.HptransparencyCount = DefaultCount;
            ctx.Settings.HptransparencyKind = KindByBlock;
            ctx.Settings.HptransparencyLastRun = true;
            ctx.Msg($"HPTRANSPARENCY = {DefaultCount} ({ByBlockToken} (stored as count={DefaultCount})) (có nơi khác đọc).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Every input other than ByBlock lands here: "50%" gives count 50 with kind None, and
        // "bylayer" gives count 0 with byLayer true.
        if (!TryParseCount(raw, out int count, out bool byLayer))
        {
            ctx.Msg("HPTRANSPARENCY: nhập số nguyên từ 0 đến 90 hoặc ByLayer.");
            return CommandResult.Continue;
        }

        ctx.Settings.HptransparencyCount = count;
        // Writing KindNone for a plain number clears an earlier ByLayer or ByBlock kind.
        ctx.Settings.HptransparencyKind = byLayer ? KindByLayer : KindNone;
        return Finish(ctx, byLayer);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPTRANSPARENCY: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// byLayer only changes the message label. The kind field is written by the callers, not here.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx, bool byLayer = false)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HptransparencyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings, byLayer));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Keeps the stored kind, so re-running leaves a ByLayer or ByBlock setting in place.
    /// </summary>
    public static CommandResult RunHptransparency(CommandContext ctx) =>
        ResolveKind(ctx.Settings) == KindByBlock
            ? Finish(ctx)
            : RunHptransparency(ResolveCount(ctx.Settings), ctx, ResolveKind(ctx.Settings) == KindByLayer);

    /// <summary>
    /// The parameterless overload sends a stored ByBlock straight to Finish, so its message shows
    /// "0 (opaque)" while the kind stays ByBlock. Any other kind, including an unknown one, is
    /// rewritten here as ByLayer or None.
    /// </summary>
    public static CommandResult RunHptransparency(int count, CommandContext ctx, bool byLayer = false)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPTRANSPARENCY: nhập số nguyên từ 0 đến 90 hoặc ByLayer.");
            return CommandResult.Continue;
        }

        ctx.Settings.HptransparencyCount = count;
        ctx.Settings.HptransparencyKind = byLayer ? KindByLayer : KindNone;
        return Finish(ctx, byLayer);
    }

    /// <summary>
    /// Only the count is normalized, e.g. 95 becomes 0. HptransparencyKind is left as stored.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HptransparencyCount))
            settings.HptransparencyCount = DefaultCount;
    }

    /// <summary>
    /// Resolve the runtime count. Returns 0 for ByLayer/ByBlock.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HptransparencyCount))
            return DefaultCount;
        return settings.HptransparencyCount;
    }

    /// <summary>
    /// Parse `0`–`90` integer, or the `ByLayer` keyword (case-insensitive).
    /// `ByLayer` → count=0, byLayer=true. Trailing `%` accepted.
    /// </summary>
    public static bool TryParseCount(string? input, out int count, out bool byLayer)
    {
        // Both outputs are reset first, so a failed parse always reports byLayer as false.
        count = DefaultCount;
        byLayer = false;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // TrimEnd removes every trailing percent sign, so "50%%" becomes "50". In "50 %" the space
        // survives, but integer parsing allows trailing whitespace.
        var stripped = trimmed.TrimEnd('%');

        // ByBlock is not recognized here, so passing "ByBlock" directly returns false; OnText
        // checks for it before calling.
        if (stripped.Equals(ByLayerToken, StringComparison.OrdinalIgnoreCase) ||
            stripped.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
        {
            count = DefaultCount;
            byLayer = true;
            return true;
        }

        if (!int.TryParse(stripped, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(stripped, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // A parsed value such as 91 or -1 fails this range check and returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>FormatCount maps count=0 → "0 (opaque)" and count=90 → "90 (maximum transparency)".</summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (opaque)",
        90 => "90 (maximum transparency)",
        _ => count.ToString(CultureInfo.InvariantCulture) + "%",
    };

    /// <summary>
    /// Only the count is shown, not the kind, so ByLayer and ByBlock both display as "0 (opaque)".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HPTRANSPARENCY hiện tại: count={ResolveCount(settings)} ({FormatCount(ResolveCount(settings))}), lastRun={(settings.HptransparencyLastRun ? "true" : "false")}";

    /// <summary>
    /// Example: count 0 with byLayer gives "HPTRANSPARENCY = 0 (ByLayer (stored as count=0)) ...",
    /// and count 45 gives "HPTRANSPARENCY = 45 (45%) ...".
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings, bool byLayer = false)
    {
        var count = ResolveCount(settings);
        var label = byLayer
            ? $"{ByLayerToken} (stored as count={count})"
            : FormatCount(count);
        return $"HPTRANSPARENCY = {count} ({label}) (có nơi khác đọc).";
    }
}
