/*
 * Stores a three-component UCS Y direction as comma-joined text in DraftingSettings and reports
 * it; no geometry is transformed here. Typed text goes from OnText to SetUcsydirPath. There
 * TryParseOrigin splits and parses it, and FormatPath rewrites it in canonical form before Finish
 * sets the last-run flag, sends a message and redraws. ResolvePath only reads. ReportCurrent and
 * Finish call EnsureDefaults first, so a missing or unparsable stored value is replaced by
 * DefaultPath.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// UCSYDIR — ghi nhận hướng UCS Y (vector ba số x,y,z).
    /// - Enter: hiện giá trị hiện tại
    /// - `x,y,z` / `x y z`: đặt hướng Y mới vào settings
    /// - Không tính transform hiển thị, không vẽ overlay UCS.
    /// </summary>
    public sealed class UcsydirCommand : CadCommandBase
    {
        public override string Name => "UCSYDIR";

        /// <summary>AutoCAD mặc định trên World UCS.</summary>
        public const string DefaultPath = "0,1,0";

        public override void Start(CommandContext ctx)
        {
            var path = ResolvePath(ctx.Settings);
            Prompt = $"UCSYDIR UCS Y direction <{FormatPathDisplay(path)}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null counts as empty, and a blank line behaves like Enter: it reports and changes
            // nothing.
            var raw = (text ?? "").Trim();

            if (string.IsNullOrEmpty(raw))
                return OnEnter(ctx);

            return SetUcsydirPath(raw, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("UCSYDIR: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Chỉ đọc giá trị hiện tại (Enter tại giá trị mặc định).</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>Đánh dấu lastRun và báo đã ghi nhận giá trị.</summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.UcsydirLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetUcsydirPath(string rawPath, CommandContext ctx)
        {
            // On a parse failure the setting stays as it was, and Continue is returned instead of
            // Completed.
            if (!TryParseOrigin(rawPath, out var x, out var y, out var z))
            {
                ctx.Msg("UCSYDIR: dùng hướng UCS Y dạng x,y,z (ba số).");
                return CommandResult.Continue;
            }

            // The canonical form is stored, not the typed text: components 1, 0.5 and 0 are stored
            // as 1,0.5,0. The vector is not normalized, so 0,2,0 stays 0,2,0.
            ctx.Settings.UcsydirPath = FormatPath(x, y, z);
            return Finish(ctx);
        }

        public static CommandResult RunUcsydir(CommandContext ctx)
            => ReportCurrent(ctx);

        public static CommandResult RunUcsydir(string rawPath, CommandContext ctx)
            => SetUcsydirPath(rawPath, ctx);

        public static CommandResult RunUcsydir(double x, double y, double z, CommandContext ctx)
        {
            // Rejects NaN and infinities with the same message as the text path, so numeric
            // callers meet the same rule as typed input.
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z))
            {
                ctx.Msg("UCSYDIR: dùng hướng UCS Y dạng x,y,z (ba số).");
                return CommandResult.Continue;
            }

            ctx.Settings.UcsydirPath = FormatPath(x, y, z);
            return Finish(ctx);
        }

        public static bool TryParseOrigin(string input, out double x, out double y, out double z)
        {
            // Outputs are zeroed first, so every false return leaves 0,0,0.
            x = y = z = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var raw = NormalizeRaw(input);
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string[] tokens;
            // A comma anywhere selects comma mode, which splits on every comma and keeps empty
            // pieces: 1,,0 gives three tokens, and TryParseDouble rejects the empty middle one.
            // Without commas, runs of whitespace separate tokens. Mixed text such as 1,5 2 3
            // splits into 1 and 5 2 3, two tokens, and fails.
            if (raw.Contains(','))
                tokens = raw.Split(',');
            else
                tokens = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length != 3)
                return false;

            if (!TryParseDouble(tokens[0], out x))
                return false;
            if (!TryParseDouble(tokens[1], out y))
                return false;
            if (!TryParseDouble(tokens[2], out z))
                return false;

            // With NumberStyles.Float, double.TryParse also accepts the NaN and infinity symbols,
            // so this final check is what keeps them out.
            return IsFinite(x) && IsFinite(y) && IsFinite(z);
        }

        public static bool TryParseDouble(string? input, out double value)
        {
            value = 0;
            var s = (input ?? "").Trim();
            if (s.Length == 0)
                return false;

            // The invariant culture is tried first, so 0.5 always means one half. The current
            // culture is only a fallback for text the invariant form rejects, such as 0,5 under a
            // culture with a comma decimal separator; NumberStyles.Float does not allow thousands
            // separators.
            return double.TryParse(s,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value)
                || double.TryParse(s,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out value);
        }

        public static bool IsValidPath(string? path)
            => TryParseOrigin(path ?? "", out _, out _, out _);

        public static string FormatPath(double x, double y, double z)
            => $"{FormatNum(x)},{FormatNum(y)},{FormatNum(z)}";

        /// <summary>
        /// Uses at most four decimals with trailing zeros and the point dropped: 0.123456 gives
        /// 0.1235, 2.50 gives 2.5, and 1.0 gives 1.
        /// </summary>
        public static string FormatNum(double value)
            => value.ToString("0.####", CultureInfo.InvariantCulture);

        public static string NormalizeRaw(string? raw)
            => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
        {
            // Reads only: a bad stored value is shown as DefaultPath but stays in settings until
            // EnsureDefaults runs.
            var path = (settings.UcsydirPath ?? DefaultPath).Trim();
            return IsValidPath(path) ? FormatPathFromStored(path) : DefaultPath;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Unlike ResolvePath, this writes back: a null or unparsable value becomes
            // DefaultPath, and a valid one is rewritten in FormatPath form.
            settings.UcsydirPath ??= DefaultPath;
            if (!IsValidPath(settings.UcsydirPath))
                settings.UcsydirPath = DefaultPath;
            else if (TryParseOrigin(settings.UcsydirPath, out var x, out var y, out var z))
                settings.UcsydirPath = FormatPath(x, y, z);
        }

        /// <summary>
        /// ResolvePath never returns an empty string, so the placeholder appears only when a caller
        /// passes null or empty directly.
        /// </summary>
        public static string FormatPathDisplay(string? path)
            => string.IsNullOrEmpty(path) ? "(trống)" : path;

        public static string FormatStatus(DraftingSettings settings)
            => $"UCSYDIR hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
               $"lastRun={(settings.UcsydirLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"UCSYDIR = {FormatPathDisplay(ResolvePath(settings))}.";

        private static string FormatPathFromStored(string path)
        {
            if (!TryParseOrigin(path, out var x, out var y, out var z))
                return DefaultPath;
            return FormatPath(x, y, z);
        }

        private static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
