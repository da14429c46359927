/*
 * Interactive command that records a path or file name in VbarunPath. Start prompts with the
 * trimmed stored value. Enter or blank input prints status. Non-blank input is normalized through
 * SaveAsCommand.NormalizePath, refused with Continue if nothing remains, and otherwise stored
 * before Finish sets VbarunLastRun, echoes the path and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Unlike the similar string commands, this one has no DefaultPath constant; "" serves directly
    /// as the empty value in ResolvePath and EnsureDefaults.
    /// </summary>
    public sealed class VbarunCommand : CadCommandBase
    {
        public override string Name => "VBARUN";

        public override void Start(CommandContext ctx)
        {
            var current = ResolvePath(ctx.Settings);
            Prompt = "VBARUN path/filename <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null or whitespace input counts as Enter and only reports.
            var trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
                return OnEnter(ctx);

            return SetVbarunPath(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("VBARUN: đã hủy.");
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
            ctx.Settings.VbarunLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetVbarunPath(string rawPath, CommandContext ctx)
        {
            var normalized = NormalizePath(rawPath);
            // A refusal returns Continue and leaves both VbarunPath and VbarunLastRun unchanged.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("VBARUN: cần đường dẫn hoặc tên file.");
                return CommandResult.Continue;
            }

            // The normalized value is stored as it is; ResolvePath trims it again on read.
            ctx.Settings.VbarunPath = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunVbarun(CommandContext ctx) => ReportCurrent(ctx);

        public static CommandResult RunVbarun(string rawPath, CommandContext ctx) =>
            SetVbarunPath(rawPath, ctx);

        public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
        {
            // Null becomes ""; for example, a stored "  m.dvb " reads back as "m.dvb".
            return (settings.VbarunPath ?? "").Trim();
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only null is replaced, so a whitespace-only path is kept in settings but shown as
            // "(trống)".
            settings.VbarunPath ??= "";
        }

        public static string FormatPathDisplay(string path) =>
            string.IsNullOrEmpty(path) ? "(trống)" : path;

        public static string FormatStatus(DraftingSettings settings)
        {
            return "VBARUN hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                + ", lastRun=" + (settings.VbarunLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // Example: path "m.dvb" gives "VBARUN = m.dvb (chưa chạy macro)."; the note is fixed
            // text, and nothing here runs anything.
            return "VBARUN = " + FormatPathDisplay(ResolvePath(settings)) + " (chưa chạy macro).";
        }
    }
}
