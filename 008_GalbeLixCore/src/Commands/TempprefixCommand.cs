/*
 * Stores a temp-file path or prefix as text in ctx.Settings.TempprefixPath; it creates and deletes
 * no files. Typed text is passed through SaveAsCommand.NormalizePath and rejected if the result is
 * blank. Otherwise Finish sets TempprefixLastRun, prints the path and redraws. Blank input,
 * OnEnter and RunTempprefix with no path only report the status. A null stored path reads as ""
 * through ResolvePath, and EnsureDefaults writes "" into the field.
 */
namespace GalbeLix.Core.Commands
{
    // TEMPPREFIX — chỉ ghi path setting; không tạo hay xoá file tạm.
    public sealed class TempprefixCommand : CadCommandBase
    {
        public override string Name { get { return "TEMPPREFIX"; } }

        public override void Start(CommandContext ctx)
        {
            // ResolvePath trims the value and maps null to "", so an unset path shows the
            // "(trống)" placeholder in the prompt.
            string current = ResolvePath(ctx.Settings);
            Prompt = "TEMPPREFIX path/folder <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null becomes "", so it takes the report path below.
            string value = (text == null ? "" : text.Trim());
            if (string.IsNullOrEmpty(value))
            {
                return OnEnter(ctx);
            }

            return SetTempprefixPath(value, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TEMPPREFIX: đã hủy.");
            base.OnCancel(ctx);
        }

        // Báo trạng thái TEMPPREFIX đang có. Không đổi path hoặc GRXML.
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        // Ghi TEMPPREFIX. Không ghi GRXML.
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TempprefixLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetTempprefixPath(string rawPath, CommandContext ctx)
        {
            string normalized = NormalizePath(rawPath);
            // Checked after normalizing, so the result of NormalizePath decides acceptance; a
            // rejected path keeps the command waiting.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("TEMPPREFIX: cần đường dẫn hoặc tiền tố file tạm.");
                return CommandResult.Continue;
            }

            // Stores the normalized form, not the raw text.
            ctx.Settings.TempprefixPath = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunTempprefix(CommandContext ctx)
        {
            // Without a path this only reports and does not set TempprefixLastRun.
            return ReportCurrent(ctx);
        }

        public static CommandResult RunTempprefix(string rawPath, CommandContext ctx)
        {
            return SetTempprefixPath(rawPath, ctx);
        }

        public static string NormalizePath(string raw)
        {
            // Null is replaced with "" before the call, so the SaveAs helper never gets null from
            // here.
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        public static string ResolvePath(Drafting.DraftingSettings settings)
        {
            // Read-only view: drops surrounding spaces without changing the stored field.
            return (settings.TempprefixPath ?? "").Trim();
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            // Only null is replaced; an empty or whitespace path is left as it is.
            if (settings.TempprefixPath == null)
            {
                settings.TempprefixPath = "";
            }
        }

        public static string FormatPathDisplay(string path)
        {
            // Gives empty paths a placeholder, so the prompt, status and recorded message never
            // show a blank.
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            return "TEMPPREFIX hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) +
                ", lastRun=" + (settings.TempprefixLastRun ? "true" : "false");
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            return "TEMPPREFIX = " + FormatPathDisplay(ResolvePath(settings)) + ".";
        }
    }
}
