/*
 * Handles the PROGRAM command, which stores a program name string in DraftingSettings. OnText
 * trims the line and hands it to SetProgramPath, which runs it through
 * SaveAsCommand.NormalizePath. SetProgramPath writes the result only when it is not blank, then
 * calls Finish to set the last-run flag, echo the name and redraw. A blank line, Enter and
 * RunProgram without an argument just print the status. Reading uses ResolvePath with its default
 * fallback, and EnsureDefaults replaces only a null setting.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// PROGRAM - stores <see cref="DraftingSettings.ProgramPath"/> (default "ZALLETIA").
    /// </summary>
    public sealed class ProgramCommand : CadCommandBase
    {
        public const string DefaultPath = "ZALLETIA";

        public override string Name => "PROGRAM";

        public override void Start(CommandContext ctx)
        {
            string current = ResolvePath(ctx.Settings);
            Prompt = $"PROGRAM program <{FormatPathDisplay(current)}>:";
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

            return SetProgramPath(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("PROGRAM: đã hủy.");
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
            ctx.Settings.ProgramLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetProgramPath(string rawPath, CommandContext ctx)
        {
            string normalized = NormalizePath(rawPath);
            // When normalization leaves only blanks, the hint is printed and ProgramPath keeps its
            // earlier value.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("PROGRAM: cần tên program.");
                return CommandResult.Continue;
            }

            ctx.Settings.ProgramPath = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunProgram(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public static CommandResult RunProgram(string rawPath, CommandContext ctx)
        {
            return SetProgramPath(rawPath, ctx);
        }

        public static string NormalizePath(string raw)
        {
            // A null argument reaches the shared normalizer as an empty string.
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        public static string ResolvePath(DraftingSettings settings)
        {
            // Null, empty and space-only values all resolve to the default, e.g. a stored "   "
            // reads as ZALLETIA.
            string raw = (settings.ProgramPath ?? DefaultPath).Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            return DefaultPath;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // A stored empty string survives this call; it is only hidden when read through
            // ResolvePath.
            settings.ProgramPath ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path)
        {
            // Because ResolvePath here always returns a non-empty name, the placeholder is reached
            // only by callers passing their own empty string.
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"PROGRAM hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.ProgramLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"PROGRAM = {FormatPathDisplay(ResolvePath(settings))}.";
        }
    }
}
