/*
 * Holds the hatch origin as "x,y" text in DraftingSettings.HporiginPath. The origin can be set
 * from typed text, from a picked point, or through the static RunHporigin overloads. Typed text
 * goes through TryParseOrigin, and every accepted pair is rebuilt by FormatPath into one
 * invariant-culture form before it is stored. Finish is the shared success path: it repairs the
 * stored value, sets HporiginLastRun, prints the recorded origin and requests a redraw.
 * ResolvePath reads the value and falls back to "0,0" without changing settings, while
 * EnsureDefaults writes that repair back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    public sealed class HporiginCommand : CadCommandBase
    {
        /// <summary>
        /// Fallback origin, used when the stored path is null or does not parse as two finite
        /// numbers.
        /// </summary>
        public const string DefaultPath = "0,0";

        public override string Name => "HPORIGIN";

        public override void Start(CommandContext ctx)
        {
            string current = ResolvePath(ctx.Settings);
            // The angle brackets show the resolved current origin, which is the value an empty
            // reply keeps.
            Prompt = "HPORIGIN origin point <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null or whitespace-only text counts as pressing Enter, so the origin is reported and
            // left unchanged.
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);
            return SetHporiginPath(t, ctx);
        }

        /// <summary>
        /// A picked point skips text parsing; its coordinates are only checked for being finite,
        /// then stored in canonical text form.
        /// </summary>
        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
            => RunHporigin(point.X, point.Y, ctx);

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPORIGIN: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Reporting is not read-only, because EnsureDefaults may replace an invalid or
            // non-canonical stored path before it is printed.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HporiginLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetHporiginPath(string rawPath, CommandContext ctx)
        {
            if (!TryParseOrigin(rawPath, out double x, out double y))
            {
                ctx.Msg("HPORIGIN: dùng điểm gốc hatch dạng x,y (hai số).");
                // Continue keeps the command open so the user can retype, unlike the Completed
                // result of the success paths.
                return CommandResult.Continue;
            }

            // The stored text is rebuilt from the parsed numbers, so values 1.5 and 2 are kept as
            // "1.5,2".
            ctx.Settings.HporiginPath = FormatPath(x, y);
            return Finish(ctx);
        }

        public static CommandResult RunHporigin(CommandContext ctx)
            => ReportCurrent(ctx);

        public static CommandResult RunHporigin(string rawPath, CommandContext ctx)
            => SetHporiginPath(rawPath, ctx);

        public static CommandResult RunHporigin(double x, double y, CommandContext ctx)
        {
            if (!IsFinite(x) || !IsFinite(y))
            {
                ctx.Msg("HPORIGIN: dùng điểm gốc hatch dạng x,y (hai số).");
                return CommandResult.Continue;
            }

            ctx.Settings.HporiginPath = FormatPath(x, y);
            return Finish(ctx);
        }

        /// <summary>Parses <c>x,y</c> or <c>x y</c>.</summary>
        /// <param name="input">Thuộc tính nhập.</param>
        /// <param name="x">Giá trị X.</param>
        /// <param name="y">Giá trị Y.</param>
        /// <returns>Kết quả xử lý.</returns>
        public static bool TryParseOrigin(string input, out double x, out double y)
        {
            // Outputs are zeroed first, so every false return leaves x and y at 0.
            x = y = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string normalized = NormalizeRaw(input);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            // Any comma selects comma splitting without dropping empty entries, so "1,,2" gives
            // three parts and fails. Without a comma, runs of whitespace separate the numbers. As
            // a result, a comma never acts as a decimal separator inside a pair.
            string[] parts = normalized.Contains(',')
                ? normalized.Split(',')
                : normalized.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 2)
                return false;

            if (!TryParseDouble(parts[0], out x) || !TryParseDouble(parts[1], out y))
                return false;

            // Text such as "NaN" or "Infinity" parses to a non-finite double, so the pair is
            // rejected here.
            return IsFinite(x) && IsFinite(y);
        }

        public static bool TryParseDouble(string input, out double value)
        {
            value = 0;
            string raw = (input ?? "").Trim();
            if (raw.Length == 0)
                return false;

            // Invariant culture is tried first, so "2.5" parses the same on every machine; the
            // current culture is only a fallback.
            return double.TryParse(
                       raw,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value)
                || double.TryParse(
                       raw,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out value);
        }

        public static bool IsValidPath(string path)
            => TryParseOrigin(path ?? "", out _, out _);

        public static string FormatPath(double x, double y)
            => FormatNum(x) + "," + FormatNum(y);

        /// <summary>
        /// Rounds to at most four decimals and drops trailing zeros; for example, 12.34567 gives
        /// "12.3457" and 2.0 gives "2".
        /// </summary>
        public static string FormatNum(double value)
            => value.ToString("0.####", CultureInfo.InvariantCulture);

        public static string NormalizeRaw(string raw)
            => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
        {
            // A null path is treated as the default text before validation, and nothing is written
            // back here.
            string raw = (settings.HporiginPath ?? DefaultPath).Trim();
            if (!IsValidPath(raw))
                return DefaultPath;
            return FormatPathFromStored(raw);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // There are three outcomes: null becomes the default, unparsable text becomes the
            // default, and valid text is rewritten in FormatPath's canonical form.
            settings.HporiginPath ??= DefaultPath;
            if (!IsValidPath(settings.HporiginPath))
            {
                settings.HporiginPath = DefaultPath;
                return;
            }

            if (TryParseOrigin(settings.HporiginPath, out double x, out double y))
                settings.HporiginPath = FormatPath(x, y);
        }

        public static string FormatPathDisplay(string path)
        {
            // Non-empty text is shown as is; the placeholder appears only for null or empty input.
            if (!string.IsNullOrEmpty(path))
                return path;
            return "(trống)";
        }

        public static string FormatStatus(DraftingSettings settings)
            => "HPORIGIN hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
               + ", lastRun=" + (settings.HporiginLastRun ? "true" : "false");

        public static string FormatRecorded(DraftingSettings settings)
            => "HPORIGIN = " + FormatPathDisplay(ResolvePath(settings)) + " (HATCH dùng).";

        /// <summary>
        /// Parses and formats again so the displayed origin matches what Finish would store.
        /// </summary>
        private static string FormatPathFromStored(string path)
        {
            if (!TryParseOrigin(path, out double x, out double y))
                return DefaultPath;
            return FormatPath(x, y);
        }

        private static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
