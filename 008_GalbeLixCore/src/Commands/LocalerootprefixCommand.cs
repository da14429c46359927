using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOCALEROOTPREFIX — path prefix flag stored in '<c>LocalerootprefixCount</c>' (<c>int</c>; range <c>0-1</c>; default: <c>0</c>).
/// Enter reports the current value; a valid number is stored and reported. Prompt: LOCALEROOTPREFIX (chế độ đường dẫn 0-1) <c>&lt;count&gt;</c>:.
///
/// No geometry — user command only.
/// </summary>
public sealed class LocalerootprefixCommand : CadCommandBase
{
    /// <summary>Default <c>LocalerootprefixCount</c>.</summary>
    public const int DefaultCount = 0;

    /// <summary>Minimum <c>0</c>.</summary>
    public const int MinCount = 0;

    /// <summary>Maximum <c>1</c> — valid range <c>0-1</c>.</summary>
    public const int MaxCount = 1;

    public override string Name => "LOCALEROOTPREFIX";

    /// <summary>
    /// The prompt shows the resolved value, so an out-of-range stored count appears as the default
    /// 0.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var cur = ResolveCount(ctx.Settings);
        Prompt = $"LOCALEROOTPREFIX (chế độ đường dẫn 0-1) <{cur}>:";

        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Bare Enter reports the current count.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty and reports the current value like a bare Enter.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Rejected input returns Continue and leaves the stored count unchanged.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("LOCALEROOTPREFIX: chế độ đường dẫn phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LocalerootprefixCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOCALEROOTPREFIX: đã hủy.");
        base.OnCancel(ctx);
    }

    // ── public helpers ───────────────────────────────────────────────────────

    /// <summary>Write current count to the message channel.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark Localerootprefix as ran and report.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Defaults are repaired before marking the run so the recorded message matches the stored
        // count.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LocalerootprefixLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Headless entry point: re-applies the currently resolved count.
    /// </summary>
    public static CommandResult RunLocalerootprefix(CommandContext ctx)
        => RunLocalerootprefix(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Headless run with an explicit count, bypassing the typed prompt.
    /// </summary>
    public static CommandResult RunLocalerootprefix(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LOCALEROOTPREFIX: chế độ đường dẫn phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LocalerootprefixCount = count;
        return Finish(ctx);
    }

    /// <summary>Reset an invalid stored count to the default.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LocalerootprefixCount))
            settings.LocalerootprefixCount = DefaultCount;
    }

    /// <summary>Resolve the active Localerootprefix (default when count is invalid).</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LocalerootprefixCount))
            return DefaultCount;
        return settings.LocalerootprefixCount;
    }

    /// <summary>
    /// Parse count from user input — accepts integer tokens.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        // The out value is reset first so that rejected input always yields 0.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var s = input.Trim();
        // Invariant culture is tried before the current culture, so plain digits parse
        // consistently.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parsed value outside 0-1 is still rejected.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so only 0 and 1 are valid.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var resolved = ResolveCount(settings);
        return $"LOCALEROOTPREFIX hiện tại: count={resolved}, "
             + $"lastRun={(settings.LocalerootprefixLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var resolved = ResolveCount(settings);
        return $"LOCALEROOTPREFIX = {resolved}.";
    }
}
