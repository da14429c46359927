/*
 * Records a UCS X direction as "x,y,z" text on DraftingSettings.UcsxdirPath and reports it,
 * without changing the runtime UCS. Text input goes through SetUcsxdirPath, which accepts only
 * three finite numbers via TryParseOrigin and stores them re-formatted by FormatPath. The numeric
 * RunUcsxdir overload skips parsing and checks finiteness itself. Both paths end in Finish, which
 * sets UcsxdirLastRun, prints the recorded value and redraws. ResolvePath (reading) and
 * EnsureDefaults (repairing) both fall back to 1,0,0 when the stored text is null or does not
 * parse, and otherwise rewrite it into the same canonical form.
 */
using GalbeLix.Core.Drafting;

using Globalization = System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UCSXDIR — reports/records the UCS X direction as x,y,z (blank reports;
/// invalid stored values fall back to default 1,0,0). Display/record only —
/// runtime UCS unchanged.
/// </summary>
public sealed class UcsxdirCommand : CadCommandBase
{
    public const string DefaultPath = "1,0,0";
    public override string Name => "UCSXDIR";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"UCSXDIR UCS X direction <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }
        return SetUcsxdirPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UCSXDIR: đã hủy.");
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
        ctx.Settings.UcsxdirLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetUcsxdirPath(string rawPath, CommandContext ctx)
    {
        // On failure the stored direction is left untouched, and Continue keeps the prompt open.
        if (!TryParseOrigin(rawPath, out var x, out var y, out var z))
        {
            ctx.Msg("UCSXDIR: dùng hướng UCS X dạng x,y,z (ba số).");
            return CommandResult.Continue;
        }

        // The re-formatted text is stored, so "1.00000,0,0" is saved as "1,0,0".
        ctx.Settings.UcsxdirPath = FormatPath(x, y, z);
        return Finish(ctx);
    }

    public static CommandResult RunUcsxdir(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunUcsxdir(string rawPath, CommandContext ctx)
    {
        return SetUcsxdirPath(rawPath, ctx);
    }

    public static CommandResult RunUcsxdir(double x, double y, double z, CommandContext ctx)
    {
        if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z))
        {
            ctx.Msg("UCSXDIR: dùng hướng UCS X dạng x,y,z (ba số).");
            return CommandResult.Continue;
        }

        ctx.Settings.UcsxdirPath = FormatPath(x, y, z);
        return Finish(ctx);
    }

    /// <summary>Parse "x,y,z" or "x y z" into three finite doubles. Rejects blanks/barewords.</summary>
    public static bool TryParseOrigin(string input, out double x, out double y, out double z)
    {
        x = 0d;
        y = 0d;
        z = 0d;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var normalized = NormalizeRaw(input);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        string[] parts;
        // A comma anywhere selects comma mode, where empty pieces are kept: "1,,0" splits into
        // three parts and then fails on the empty middle one. Otherwise any run of whitespace
        // separates parts. Mixed input such as "1,5 2 3" splits into two comma parts and is
        // rejected.
        if (normalized.Contains(','))
        {
            parts = normalized.Split(',');
        }
        else
        {
            parts = normalized.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries);
        }

        if (parts.Length != 3)
        {
            return false;
        }

        if (!TryParseDouble(parts[0], out x) || !TryParseDouble(parts[1], out y) || !TryParseDouble(parts[2], out z))
        {
            return false;
        }

        // Text such as "NaN" can parse successfully as a double, so finiteness is checked last. No
        // length check is made, so 0,0,0 passes.
        return IsFinite(x) && IsFinite(y) && IsFinite(z);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        value = 0d;
        var trimmed = (input ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Float style allows a sign, a decimal point and an exponent. The invariant culture is
        // tried first so "0.5" is read the same everywhere, with the current culture as fallback.
        return double.TryParse(trimmed, Globalization.NumberStyles.Float, Globalization.CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, Globalization.NumberStyles.Float, Globalization.CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidPath(string path)
    {
        return TryParseOrigin(path ?? "", out _, out _, out _);
    }

    public static string FormatPath(double x, double y, double z)
    {
        return $"{FormatNum(x)},{FormatNum(y)},{FormatNum(z)}";
    }

    public static string FormatNum(double value)
    {
        // Writes up to four decimals, drops trailing zeros, and always uses "." as the decimal
        // point so it never clashes with the comma separator: 1.23456 becomes "1.2346" and 2.50
        // becomes "2.5".
        return value.ToString("0.####", Globalization.CultureInfo.InvariantCulture);
    }

    public static string NormalizeRaw(string raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        var raw = (settings.UcsxdirPath ?? DefaultPath).Trim();
        // Any stored text that does not parse, including blank, resolves to the default instead of
        // being shown as is.
        if (!IsValidPath(raw))
        {
            return DefaultPath;
        }
        return FormatPathFromStored(raw);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.UcsxdirPath ??= DefaultPath;
        if (!IsValidPath(settings.UcsxdirPath))
        {
            settings.UcsxdirPath = DefaultPath;
            return;
        }
        // Valid text is rewritten into canonical form, so a stored "1.0,0,0" becomes "1,0,0".
        if (TryParseOrigin(settings.UcsxdirPath, out var x, out var y, out var z))
        {
            settings.UcsxdirPath = FormatPath(x, y, z);
        }
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        var lastRun = settings.UcsxdirLastRun ? "true" : "false";
        return $"UCSXDIR hiện tại: path={FormatPathDisplay(path)}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"UCSXDIR = {FormatPathDisplay(path)}.";
    }

    private static string FormatPathFromStored(string path)
    {
        if (!TryParseOrigin(path, out var x, out var y, out var z))
        {
            return DefaultPath;
        }
        return FormatPath(x, y, z);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
