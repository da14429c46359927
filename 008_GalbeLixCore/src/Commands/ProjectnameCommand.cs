/*
 * Handles the PROJECTNAME command, which keeps a project name string in DraftingSettings whose
 * default is empty. Typed text is trimmed and passed by SetProjectnamePath through
 * SaveAsCommand.NormalizePath. A non-blank result is stored and handed to Finish, which marks the
 * last run, prints the name and requests a redraw. Enter, an empty line and the one-argument
 * RunProjectname only report. Because the default is empty, a missing name is shown through the
 * placeholder from FormatPathDisplay.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// PROJECTNAME - stores <see cref="DraftingSettings.ProjectnamePath"/> (default "").
    /// </summary>
    public sealed class ProjectnameCommand : CadCommandBase
    {
        public const string DefaultPath = "";

        public override string Name => "PROJECTNAME";

        public override void Start(CommandContext ctx)
        {
            string current = ResolvePath(ctx.Settings);
            Prompt = $"PROJECTNAME project name <{FormatPathDisplay(current)}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return OnEnter(ctx);
            }

            return SetProjectnamePath(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("PROJECTNAME: đã hủy.");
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
            // This flag is set only after a name has been stored; reporting leaves it as it was.
            ctx.Settings.ProjectnameLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetProjectnamePath(string rawPath, CommandContext ctx)
        {
            string normalized = NormalizePath(rawPath);
            // Blank results are refused, so this command never stores the empty default itself.
            // Only a null or blank value set elsewhere reads as empty.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("PROJECTNAME: cần tên dự án.");
                return CommandResult.Continue;
            }

            ctx.Settings.ProjectnamePath = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunProjectname(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public static CommandResult RunProjectname(string rawPath, CommandContext ctx)
        {
            return SetProjectnamePath(rawPath, ctx);
        }

        public static string NormalizePath(string raw)
        {
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        public static string ResolvePath(DraftingSettings settings)
        {
            // Null, empty and whitespace-only names all end up as the empty DefaultPath here.
            string raw = (settings.ProjectnamePath ?? "").Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            return DefaultPath;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Turns a null into the empty string; a name already stored, even a blank one, is
            // kept.
            settings.ProjectnamePath ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path)
        {
            // This is where the empty default becomes visible: with no name stored, the status
            // prints the placeholder after path=.
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"PROJECTNAME hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.ProjectnameLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"PROJECTNAME = {FormatPathDisplay(ResolvePath(settings))}.";
        }
    }
}
