/*
 * Implements command-line handlers for a set of dimension system variables. Each is a sealed
 * CadCommandBase subclass that builds a prompt in Start, takes typed input in OnText and completes
 * once it gets a valid value. DIMANNO, DIMANNOTATIVE, DIMASO and DIMAZIN keep an integer count
 * limited to a fixed range, plus a last-run flag, in DraftingSettings; every path that succeeds
 * goes through Finish, and static Run overloads do the same work without prompting. DIMARCSYM,
 * DIMASSOC, DIMATFIT and DIMAUNIT parse an integer, check a fixed range and write it straight to
 * settings; DIMAPOST stores free text, and DIMASZ stores a positive real in both the document's
 * dimension styles and the settings. Rejected input prints a message and returns
 * CommandResult.Continue with the stored value unchanged, while each accepted value ends with a
 * redraw.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Edits DimannoCount in the shared DraftingSettings within the inclusive range MinCount..MaxCount,
/// and sets DimannoLastRun whenever a value is committed through Finish.
/// </summary>
public sealed class DimannoCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count lies outside 0..1: shown in its place by ResolveCount, and
    /// written back by EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DIMANNO";

    /// <summary>
    /// Uses ResolveCount rather than EnsureDefaults, so showing the prompt never rewrites the
    /// setting. A stored 5 is shown as &lt;0&gt; but stays 5 until Enter or a valid entry.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DIMANNO (chú thích kích thước 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter keeps the current value, but through ReportCurrent it first replaces an out-of-range
    /// stored count with the default; then the command completes.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, so a blank or null line behaves exactly like Enter instead of
        // re-prompting.
        var trimmed = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Out-of-range numbers also fail here, because TryParseCount applies IsValidCount; the
        // command stays open for another try.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DIMANNO: chú thích kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Assigned before Finish so that FormatRecorded echoes the new value.
        ctx.Settings.DimannoCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMANNO: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Static so that status can be printed without an active command; it repairs an out-of-range
    /// stored count before formatting, so reporting can change settings.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared completion step for OnText and RunDimanno: it normalizes the count, marks the command
    /// as run, echoes the value and redraws. EnsureDefaults only matters for direct callers,
    /// because both of those paths have already validated the count.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimannoLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current count without prompting; it still sets DimannoLastRun and
    /// redraws.
    /// </summary>
    public static CommandResult RunDimanno(CommandContext ctx) =>
        RunDimanno(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Entry point that does not prompt. An invalid count prints the message, returns Continue and
    /// skips Finish, so neither the count nor DimannoLastRun changes; callers must check the
    /// result.
    /// </summary>
    public static CommandResult RunDimanno(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMANNO: chú thích kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.DimannoCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Changes settings in place, unlike ResolveCount: an out-of-range stored value is replaced
    /// with DefaultCount.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimannoCount))
            settings.DimannoCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.DimannoCount) ? settings.DimannoCount : DefaultCount;

    /// <summary>
    /// Tries the invariant culture first, then the current one. NumberStyles.Integer allows
    /// surrounding whitespace and a leading sign, so " +1 " yields 1. Input "2" parses but returns
    /// false while count still holds 2, so callers must rely only on the return value.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: with MinCount 0 and MaxCount 1, only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Reads through ResolveCount, so an invalid stored value shows as the default; a stored -3
    /// prints count=0 and leaves the setting untouched.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"DIMANNO hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimannoLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DIMANNO = {ResolveCount(settings)}.";
}

/// <summary>
/// Same flow as DimannoCommand, but on DimannotativeCount and DimannotativeLastRun. Each class
/// keeps its own copy of the parse and range helpers, so editing one does not change the others.
/// </summary>
public sealed class DimannotativeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DIMANNOTATIVE";

    /// <summary>
    /// The prompt shows the resolved count, so a stored out-of-range value is displayed as 0
    /// without being rewritten.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DIMANNOTATIVE (dim annotative 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null or whitespace line falls through to OnEnter and completes the command,
        // normalizing the stored count.
        var trimmed = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DIMANNOTATIVE: dim annotative phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimannotativeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMANNOTATIVE: đã hủy.");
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
        ctx.Settings.DimannotativeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDimannotative(CommandContext ctx) =>
        RunDimannotative(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// An invalid count skips Finish, so DimannotativeLastRun stays as it was and no redraw
    /// happens.
    /// </summary>
    public static CommandResult RunDimannotative(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMANNOTATIVE: dim annotative phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.DimannotativeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimannotativeCount))
            settings.DimannotativeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.DimannotativeCount) ? settings.DimannotativeCount : DefaultCount;

    /// <summary>
    /// "1" and " 0 " succeed; "abc", "" and "-1" return false.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DIMANNOTATIVE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimannotativeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DIMANNOTATIVE = {ResolveCount(settings)}.";
}

/// <summary>
/// Stores free text in DimApost with no validation. The single token in ClearToken resets the value
/// to the empty default.
/// </summary>
public sealed class DimApostCommand : CadCommandBase
{
    public const string DefaultDimApost = "";
    public const string ClearToken = ".";

    public override string Name => "DIMAPOST";

    public override void Start(CommandContext ctx)
    {
        // A null setting is shown as the empty default, which FormatDimApost renders as a
        // placeholder.
        var current = ctx.Settings.DimApost ?? DefaultDimApost;
        Prompt = $"DIMAPOST (tiền/hậu tố đơn vị thay thế; {ClearToken} = xóa):";
        ctx.Msg("DIMAPOST hiện tại: " + FormatDimApost(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // A blank line keeps the command waiting rather than completing; Enter alone goes through
        // OnEnter, which completes with no change.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Ordinal comparison after trimming, so "." and "  .  " clear the value, while other text
        // such as ".." or "x." is stored as trimmed.
        var value = string.Equals(trimmed, ClearToken, StringComparison.Ordinal)
            ? DefaultDimApost
            : trimmed;

        ctx.Settings.DimApost = value;
        ctx.Msg("DIMAPOST: " + FormatDimApost(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Null and empty both give the placeholder, so the status message never ends in a blank.
    /// </summary>
    public static string FormatDimApost(string dimApost) =>
        string.IsNullOrEmpty(dimApost) ? "(trống)" : dimApost;
}

/// <summary>
/// Integer choice command: after a parse check and a 0..2 range check, it writes DimArcsym straight
/// to settings. Nothing substitutes a default when the value is read.
/// </summary>
public sealed class DimArcsymCommand : CadCommandBase
{
    /// <summary>AutoCAD default: Arc length symbol placed preceding dimension text.</summary>
    public const int DefaultDimArcsym = 0;

    public override string Name => "DIMARCSYM";

    public override void Start(CommandContext ctx)
    {
        // Read raw; an out-of-range stored value appears as its bare number through
        // FormatDimArcsym.
        var current = ctx.Settings.DimArcsym;
        Prompt = "DIMARCSYM (0=Preceding, 1=Above, 2=None):";
        ctx.Msg("DIMARCSYM hiện tại: " + FormatDimArcsym(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // A parse failure and a range failure give separate messages, and both keep the command
        // open.
        if (!TryParseDimArcsym(trimmed, out var value))
        {
            ctx.Msg("DIMARCSYM: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidDimArcsym(value))
        {
            ctx.Msg("DIMARCSYM: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimArcsym = value;
        ctx.Msg("DIMARCSYM: " + FormatDimArcsym(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimArcsym(int dimArcsym) => dimArcsym >= 0 && dimArcsym <= 2;

    /// <summary>
    /// The fallback int.TryParse(input) uses the current culture, so input accepted only under
    /// local formatting still parses. When both attempts fail, the out value is 0.
    /// </summary>
    public static bool TryParseDimArcsym(string input, out int dimArcsym)
    {
        dimArcsym = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimArcsym) ||
               int.TryParse(input, out dimArcsym);
    }

    /// <summary>
    /// Known codes get a label; any other value, e.g. 7, prints as "7".
    /// </summary>
    public static string FormatDimArcsym(int dimArcsym) => dimArcsym switch
    {
        0 => "0 (Preceding)",
        1 => "1 (Above)",
        2 => "2 (None)",
        _ => dimArcsym.ToString(CultureInfo.InvariantCulture)
    };
}

/// <summary>
/// Count-based command on DimasoCount. Unlike DIMANNO, its DefaultCount is 1, so an out-of-range
/// stored value resolves and is repaired to 1.
/// </summary>
public sealed class DimasoCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DIMASO";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DIMASO (liên kết kích thước 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank or null input reports the current value through OnEnter instead of waiting.
        var trimmed = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DIMASO: liên kết kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimasoCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMASO: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// After a successful run DimasoLastRun stays true, and FormatStatus shows lastRun=true from
    /// then on.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimasoLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDimaso(CommandContext ctx) =>
        RunDimaso(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Example: RunDimaso(0, ctx) stores 0 and completes, while RunDimaso(2, ctx) prints the
    /// message and returns Continue.
    /// </summary>
    public static CommandResult RunDimaso(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMASO: liên kết kích thước phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.DimasoCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimasoCount))
            settings.DimasoCount = DefaultCount;
    }

    /// <summary>
    /// A stored 4 resolves to 1 here but stays 4 in settings until EnsureDefaults runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.DimasoCount) ? settings.DimasoCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DIMASO hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimasoLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DIMASO = {ResolveCount(settings)}.";
}

/// <summary>
/// Same shape as DimArcsymCommand, applied to DimAssoc with the range 0..2.
/// </summary>
public sealed class DimAssocCommand : CadCommandBase
{
    /// <summary>AutoCAD default: Associative dimension objects.</summary>
    public const int DefaultDimAssoc = 2;

    public override string Name => "DIMASSOC";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimAssoc;
        Prompt = "DIMASSOC (0=Exploded, 1=Non-associative, 2=Associative):";
        ctx.Msg("DIMASSOC hiện tại: " + FormatDimAssoc(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Whitespace-only input leaves the command waiting; Enter completes it through OnEnter
        // with DimAssoc unchanged.
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseDimAssoc(trimmed, out var value))
        {
            ctx.Msg("DIMASSOC: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidDimAssoc(value))
        {
            ctx.Msg("DIMASSOC: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimAssoc = value;
        ctx.Msg("DIMASSOC: " + FormatDimAssoc(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimAssoc(int dimAssoc) => dimAssoc >= 0 && dimAssoc <= 2;

    /// <summary>
    /// Same two-step parse as the other choice commands: invariant culture first, then the current
    /// culture.
    /// </summary>
    public static bool TryParseDimAssoc(string input, out int dimAssoc)
    {
        dimAssoc = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimAssoc) ||
               int.TryParse(input, out dimAssoc);
    }

    /// <summary>
    /// Codes 0..2 get labels, and other numbers print as plain invariant digits.
    /// </summary>
    public static string FormatDimAssoc(int dimAssoc) => dimAssoc switch
    {
        0 => "0 (Exploded)",
        1 => "1 (Non-associative)",
        2 => "2 (Associative)",
        _ => dimAssoc.ToString(CultureInfo.InvariantCulture)
    };
}

/// <summary>
/// Arrow-size command for a real value in millimetres. It reads the current size from the
/// document's dimension styles and writes each accepted size to both the style table and
/// DraftingSettings.DimAsz.
/// </summary>
public sealed class DimAszCommand : CadCommandBase
{
    /// <summary>AutoCAD default arrow length.</summary>
    public const double DefaultDimAszMm = 2.5d;

    public override string Name => "DIMASZ";

    public override void Start(CommandContext ctx)
    {
        // The shown value comes from DimStyles.GetEffectiveArrowSizeMm, not from settings, so
        // prompt and message follow the style table.
        var current = ctx.Document.DimStyles.GetEffectiveArrowSizeMm(100d);
        // Marks this prompt as expecting numeric text for the base class before the prompt string
        // is set.
        ExpectsNumericText = true;
        Prompt = $"DIMASZ — cỡ đầu mút kích thước (mm), giá trị mới <{FormatDimAsz(current)}>:";
        ctx.Msg("DIMASZ hiện tại: " + FormatDimAsz(current) + " mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // NumberStyles.Float allows a sign, a decimal point and an exponent, but no thousands
        // separator. "2,5" therefore fails under the invariant culture and is retried under the
        // current culture, where a comma decimal separator gives 2.5; "1e1" gives 10.
        if (!double.TryParse(
                trimmed,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) &&
            !double.TryParse(
                trimmed,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out value))
        {
            ctx.Msg("DIMASZ: nhập số cỡ đầu mút (> 0 mm).");
            return CommandResult.Continue;
        }

        // NaN compares false with <= 0, so it needs its own test; the invariant culture parses
        // "NaN" and "Infinity" text, which would otherwise reach the style table.
        if (value <= 0d || double.IsNaN(value) || double.IsInfinity(value))
        {
            ctx.Msg("DIMASZ: cỡ đầu mút phải > 0 mm.");
            return CommandResult.Continue;
        }

        // The style table and the settings both receive the same validated value.
        ctx.Document.DimStyles.DatDe("DIMASZ", value);
        ctx.Settings.DimAsz = value;
        ctx.Msg("DIMASZ: " + FormatDimAsz(value) + " mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Up to four decimals with trailing zeros dropped, in the invariant culture: 2.5 gives "2.5",
    /// 3 gives "3" and 1.23456 gives "1.2346".
    /// </summary>
    public static string FormatDimAsz(double aszMm) =>
        aszMm.ToString("0.####", CultureInfo.InvariantCulture);
}

/// <summary>
/// Same choice pattern as DIMARCSYM, applied to DimAtfit with the wider range 0..3.
/// </summary>
public sealed class DimAtfitCommand : CadCommandBase
{
    /// <summary>AutoCAD default: Best fit of text or arrows outside extension lines.</summary>
    public const int DefaultDimAtfit = 3;

    public override string Name => "DIMATFIT";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimAtfit;
        Prompt = "DIMATFIT (0=Both outside, 1=Arrows first, 2=Text first, 3=Best fit):";
        ctx.Msg("DIMATFIT hiện tại: " + FormatDimAtfit(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Non-numeric text and out-of-range numbers are reported separately; DimAtfit changes only
        // when both checks pass.
        if (!TryParseDimAtfit(trimmed, out var value))
        {
            ctx.Msg("DIMATFIT: nhập số nguyên (0–3).");
            return CommandResult.Continue;
        }

        if (!IsValidDimAtfit(value))
        {
            ctx.Msg("DIMATFIT: giá trị phải từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimAtfit = value;
        ctx.Msg("DIMATFIT: " + FormatDimAtfit(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimAtfit(int dimAtfit) => dimAtfit >= 0 && dimAtfit <= 3;

    public static bool TryParseDimAtfit(string input, out int dimAtfit)
    {
        dimAtfit = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimAtfit) ||
               int.TryParse(input, out dimAtfit);
    }

    /// <summary>
    /// Labels cover 0..3; anything else prints as its number.
    /// </summary>
    public static string FormatDimAtfit(int dimAtfit) => dimAtfit switch
    {
        0 => "0 (Both outside)",
        1 => "1 (Arrows first)",
        2 => "2 (Text first)",
        3 => "3 (Best fit)",
        _ => dimAtfit.ToString(CultureInfo.InvariantCulture)
    };
}

/// <summary>
/// Stores DimAunit, and when DimStyleCommand accepts the value as an angular unit, also sets the
/// current dimension style's AU parameter through DimStyleCommand.SetParameter.
/// </summary>
public sealed class DimAunitCommand : CadCommandBase
{
    public const int DefaultDimAunit = 0;

    public override string Name => "DIMAUNIT";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimAunit;
        Prompt = "DIMAUNIT (định dạng đơn vị góc 0–4):";
        ctx.Msg("DIMAUNIT hiện tại: " + FormatDimAunit(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseDimAunit(trimmed, out var value))
        {
            ctx.Msg("DIMAUNIT: nhập số nguyên (0–4).");
            return CommandResult.Continue;
        }

        if (!IsValidDimAunit(value))
        {
            ctx.Msg("DIMAUNIT: giá trị phải từ 0 đến 4.");
            return CommandResult.Continue;
        }

        // Written before the style check, so the setting changes even when the style is left
        // alone.
        ctx.Settings.DimAunit = value;

        // The integer is turned back into invariant text because TryParseAngularUnit and
        // SetParameter take strings; the parsed result of this check is discarded.
        if (DimStyleCommand.TryParseAngularUnit(
                value.ToString(CultureInfo.InvariantCulture),
                out _))
        {
            DimStyleCommand.SetParameter("AU", value.ToString(CultureInfo.InvariantCulture), ctx);
            ctx.Msg("DIMAUNIT: " + FormatDimAunit(value) + " — đã đặt cho kiểu kích thước hiện hành.");
        }
        else
        {
            // This branch handles a value in 0..4 that TryParseAngularUnit rejects: only DimAunit
            // is kept, and the message says so.
            ctx.Msg("DIMAUNIT: " + FormatDimAunit(value) +
                    " — đã ghi nhận, nhưng dạng góc này chưa có bộ định dạng nên chữ kích thước góc trên bản vẽ giữ nguyên.");
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimAunit(int aunit) => aunit >= 0 && aunit <= 4;

    public static bool TryParseDimAunit(string input, out int aunit)
    {
        aunit = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out aunit) ||
               int.TryParse(input, out aunit);
    }

    /// <summary>
    /// Plain invariant number with no label, unlike the other choice commands.
    /// </summary>
    public static string FormatDimAunit(int aunit) =>
        aunit.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Count-based command on DimazinCount with range 0..3; its status line adds a short text label for
/// the count.
/// </summary>
public sealed class DimazinCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "DIMAZIN";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DIMAZIN (ẩn số 0 kích thước góc 0–3) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input reports the current state through OnEnter and completes the command.
        var trimmed = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // "4" or "-1" fail here through the range check in TryParseCount; the command stays open.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DIMAZIN: ẩn số 0 góc phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimazinCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMAZIN: đã hủy.");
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
        ctx.Settings.DimazinLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunDimazin(CommandContext ctx) =>
        RunDimazin(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Only counts 0..3 are stored; others return Continue and leave DimazinLastRun untouched.
    /// </summary>
    public static CommandResult RunDimazin(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMAZIN: ẩn số 0 góc phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }
        ctx.Settings.DimazinCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimazinCount))
            settings.DimazinCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.DimazinCount) ? settings.DimazinCount : DefaultCount;

    /// <summary>
    /// " 3 " yields 3; "3.0" fails both parses because NumberStyles.Integer allows no decimal
    /// point.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>AutoCAD DIMAZIN: 0=show all, 1=suppress leading, 2=suppress trailing, 3=both.</summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (show all zeros)",
        1 => "1 (suppress leading zeros)",
        2 => "2 (suppress trailing zeros)",
        3 => "3 (suppress leading + trailing zeros)",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Short labels used in FormatStatus; an out-of-range count falls back to its number.
    /// </summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "show all",
        1 => "leading",
        2 => "trailing",
        3 => "both",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Both the number and the label come from ResolveCount, so they always agree: a stored 3
    /// prints count=3 (both), and a stored 9 prints count=0 (show all).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"DIMAZIN hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.DimazinLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DIMAZIN = {ResolveCount(settings)}.";
}
