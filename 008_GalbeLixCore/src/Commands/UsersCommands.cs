/*
 * Three interactive commands that each keep one normalized string in their own settings field:
 * Users3Path, Users4Path or Users5Path. Start puts the current trimmed value into the prompt and
 * prints a status line. Enter or blank text only reports that status and completes. Non-blank text
 * goes through SaveAsCommand.NormalizePath; a result that is empty or whitespace is refused with
 * Continue, and anything else is stored and passed to Finish, which sets the matching LastRun
 * flag, echoes the value and asks for a redraw. The static Run overloads give the same report and
 * set paths without the interactive prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Apart from the Prompt set in Start, all work is done by static helpers that read and write
    /// only ctx.Settings, so the Run overloads can be used without an instance.
    /// </summary>
    public sealed class Users3Command : CadCommandBase
    {
        public override string Name => "USERS3";
        /// <summary>
        /// Because the default is empty, ResolvePath gives "" both for a field that was never set
        /// and for a whitespace-only one, and FormatPathDisplay shows either as "(trống)".
        /// </summary>
        public const string DefaultPath = "";

        public override void Start(CommandContext ctx)
        {
            // ResolvePath trims the stored value, so a stored "  abc " appears in the prompt as
            // <abc>.
            var current = ResolvePath(ctx.Settings);
            Prompt = "USERS3 user string <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        /// <summary>
        /// Enter leaves the stored value as it is and does not set Users3LastRun; only a successful
        /// set goes through Finish.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null text is treated as empty, so a null input takes the same report path as a bare
            // Enter.
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            // The text is already trimmed here, and SetUsers3Path normalizes it again before
            // storing.
            return SetUsers3Path(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("USERS3: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // Replaces a null Users3Path with the empty default so that later reads see a non-null
            // string.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            // Finish expects the caller to have written the new value already; it only fills a
            // null field, raises the LastRun flag, echoes the stored value, requests a redraw and
            // returns Completed.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.Users3LastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetUsers3Path(string rawPath, CommandContext ctx)
        {
            // The whitespace check below runs on the normalized result, not on the raw input.
            var normalized = NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("USERS3: cần chuỗi USERS3.");
                // Returning Continue rather than Completed leaves the settings unchanged and does
                // not set Users3LastRun.
                return CommandResult.Continue;
            }

            ctx.Settings.Users3Path = normalized;
            return Finish(ctx);
        }

        /// <summary>
        /// The parameterless overload only reports, like Enter; the string overload behaves like
        /// typed text and can return Continue when normalization leaves nothing.
        /// </summary>
        public static CommandResult RunUsers3(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunUsers3(string rawPath, CommandContext ctx) =>
            SetUsers3Path(rawPath, ctx);

        /// <summary>
        /// A null argument becomes "" before it is normalized.
        /// </summary>
        public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
        {
            // Trimming on read means a value stored with surrounding spaces is still shown
            // trimmed, and a whitespace-only value collapses to DefaultPath.
            var path = (settings.Users3Path ?? "").Trim();
            return string.IsNullOrEmpty(path) ? DefaultPath : path;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only a null field is replaced; an empty or whitespace value is left as stored.
            settings.Users3Path ??= DefaultPath;
        }

        /// <summary>
        /// Null and empty both display as "(trống)"; callers pass the already trimmed ResolvePath
        /// result, so whitespace-only values also land here as empty.
        /// </summary>
        public static string FormatPathDisplay(string path) =>
            string.IsNullOrEmpty(path) ? "(trống)" : path;

        public static string FormatStatus(DraftingSettings settings)
        {
            // Example: Users3Path " ab " with Users3LastRun false gives "USERS3 hiện tại: path=ab,
            // lastRun=false".
            return "USERS3 hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                + ", lastRun=" + (settings.Users3LastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // After a successful set of "ab", this yields "USERS3 = ab.".
            return "USERS3 = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }

    /// <summary>
    /// Follows the same flow as Users3Command but is bound to Users4Path and Users4LastRun, so a
    /// change here does not affect the other two commands.
    /// </summary>
    public sealed class Users4Command : CadCommandBase
    {
        public override string Name => "USERS4";
        public const string DefaultPath = "";

        public override void Start(CommandContext ctx)
        {
            var current = ResolvePath(ctx.Settings);
            Prompt = "USERS4 user string <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            return SetUsers4Path(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("USERS4: đã hủy.");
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
            ctx.Settings.Users4LastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetUsers4Path(string rawPath, CommandContext ctx)
        {
            var normalized = NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("USERS4: cần chuỗi USERS4.");
                return CommandResult.Continue;
            }

            // Writes only Users4Path; the Users3 and Users5 fields are left untouched.
            ctx.Settings.Users4Path = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunUsers4(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunUsers4(string rawPath, CommandContext ctx) =>
            SetUsers4Path(rawPath, ctx);

        public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
        {
            var path = (settings.Users4Path ?? "").Trim();
            return string.IsNullOrEmpty(path) ? DefaultPath : path;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            settings.Users4Path ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path) =>
            string.IsNullOrEmpty(path) ? "(trống)" : path;

        public static string FormatStatus(DraftingSettings settings)
        {
            return "USERS4 hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                + ", lastRun=" + (settings.Users4LastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "USERS4 = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }

    /// <summary>
    /// Follows the same flow again, reading and writing Users5Path and Users5LastRun; the prompt
    /// asks for a user name, while the field keeps the Path suffix.
    /// </summary>
    public sealed class Users5Command : CadCommandBase
    {
        public override string Name => "USERS5";
        public const string DefaultPath = "";

        public override void Start(CommandContext ctx)
        {
            var current = ResolvePath(ctx.Settings);
            Prompt = "USERS5 user name <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            return SetUsers5Path(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("USERS5: đã hủy.");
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
            ctx.Settings.Users5LastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetUsers5Path(string rawPath, CommandContext ctx)
        {
            var normalized = NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                // Only the refusal message differs from the other two classes; the check is the
                // same whitespace test on the normalized value.
                ctx.Msg("USERS5: cần tên người dùng.");
                return CommandResult.Continue;
            }

            ctx.Settings.Users5Path = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunUsers5(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunUsers5(string rawPath, CommandContext ctx) =>
            SetUsers5Path(rawPath, ctx);

        public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
        {
            var path = (settings.Users5Path ?? "").Trim();
            return string.IsNullOrEmpty(path) ? DefaultPath : path;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            settings.Users5Path ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path) =>
            string.IsNullOrEmpty(path) ? "(trống)" : path;

        public static string FormatStatus(DraftingSettings settings)
        {
            return "USERS5 hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                + ", lastRun=" + (settings.Users5LastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "USERS5 = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }
}
