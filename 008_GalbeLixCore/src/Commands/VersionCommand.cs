/*
 * Interactive command that keeps a free-form string in VersionPath. Start shows the trimmed stored
 * value, and Enter or blank input reports the status. Typed text is normalized by
 * SaveAsCommand.NormalizePath and refused with Continue if it comes out empty or whitespace;
 * otherwise it is stored, and Finish sets VersionLastRun, echoes the value and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class VersionCommand : CadCommandBase
    {
        public override string Name => "VERSION";
        /// <summary>
        /// The empty default means an unset, null or whitespace-only VersionPath all display as
        /// "(trống)".
        /// </summary>
        public const string DefaultPath = "";

        public override void Start(CommandContext ctx)
        {
            var current = ResolvePath(ctx.Settings);
            Prompt = "VERSION version <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            // Any non-blank text is accepted as a candidate; no version format is checked beyond
            // the whitespace test after normalization.
            return SetVersionPath(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("VERSION: đã hủy.");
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
            ctx.Settings.VersionLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetVersionPath(string rawPath, CommandContext ctx)
        {
            // The normalization result, not the typed text, decides whether the value is accepted.
            var normalized = NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("VERSION: cần chuỗi phiên bản.");
                return CommandResult.Continue;
            }

            // Replaces any earlier value outright; VersionLastRun is set only after this store
            // succeeds.
            ctx.Settings.VersionPath = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunVersion(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunVersion(string rawPath, CommandContext ctx) =>
            SetVersionPath(rawPath, ctx);

        public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
        {
            var path = (settings.VersionPath ?? "").Trim();
            // Example: a stored "  2.1 " resolves to "2.1", and a stored "   " resolves to
            // DefaultPath.
            return string.IsNullOrEmpty(path) ? DefaultPath : path;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            settings.VersionPath ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path) =>
            string.IsNullOrEmpty(path) ? "(trống)" : path;

        public static string FormatStatus(DraftingSettings settings)
        {
            return "VERSION hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                + ", lastRun=" + (settings.VersionLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // After storing "2.1", this yields "VERSION = 2.1.".
            return "VERSION = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }
}
