/*
 * Keeps a free-form path text in the drafting settings: typed text is normalized and stored, a
 * lone "." clears it, and Enter only reports the current value. Finish marks the command as run,
 * prints the stored value and redraws.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class ActivityinsightspathCommand : CadCommandBase
    {
        public override string Name => "ACTIVITYINSIGHTSPATH";

        public override void Start(CommandContext ctx)
        {
            // Placeholder text is shown in the prompt when nothing is stored.
            var current = ResolvePath(ctx.Settings);
            Prompt = "ACTIVITYINSIGHTSPATH (activityinsightspath) <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var trimmed = (text ?? "").Trim();
            // Blank input reports instead of clearing; clearing needs ".".
            if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

            return SetActivityinsightspathPath(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ACTIVITYINSIGHTSPATH: đã hủy.");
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
            ctx.Settings.ActivityinsightspathLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetActivityinsightspathPath(string rawPath, CommandContext ctx)
        {
            // Normalization happens first, so both the "." test and the empty test see the
            // normalized text.
            var path = NormalizePath(rawPath);
            if (path == ".")
            {
                ctx.Settings.ActivityinsightspathPath = "";
                return Finish(ctx);
            }

            // Returns Continue so the prompt stays open for another value.
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg("ACTIVITYINSIGHTSPATH: cần giá trị đường dẫn / tên (hoặc . để xóa).");
                return CommandResult.Continue;
            }

            ctx.Settings.ActivityinsightspathPath = path;
            return Finish(ctx);
        }
        /// <summary>
        /// The no-argument overload only reports; it neither changes the path nor sets the last-run
        /// flag.
        /// </summary>
        public static CommandResult RunActivityinsightspath(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public static CommandResult RunActivityinsightspath(string rawPath, CommandContext ctx)
        {
            return SetActivityinsightspathPath(rawPath, ctx);
        }

        public static string NormalizePath(string raw)
        {
            // Delegates to SaveAsCommand.NormalizePath, with null read as an empty string.
            var cleaned = SaveAsCommand.NormalizePath(raw ?? "");
            return cleaned;
        }

        public static string ResolvePath(DraftingSettings settings)
        {
            // Null reads as empty and surrounding spaces are trimmed, without changing the stored
            // value.
            var path = (settings.ActivityinsightspathPath ?? "").Trim();

            return path;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only replaces null; any stored string, even a blank one, is kept.
            settings.ActivityinsightspathPath ??= "";
        }

        public static string FormatPathDisplay(string path)
        {
            // An empty path prints as a placeholder instead of nothing.
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }

            return "(trống)";
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            // The path is read through ResolvePath, so a null or space-padded stored value prints
            // trimmed.
            return "ACTIVITYINSIGHTSPATH hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) +
                   ", lastRun=" + (settings.ActivityinsightspathLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "ACTIVITYINSIGHTSPATH = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }
}
