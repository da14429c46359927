/*
 * Stores a path string for the online autosave location, empty by default, and records that the
 * command ran. Typed text is normalized through SaveAsCommand.NormalizePath. A result of a single
 * dot clears the stored path, and a blank result is rejected. Anything else is stored before
 * Finish sets the flag, reports and redraws. Blank input or Enter only reports the current path.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>ONLINEAUTOSAVEPATH</c> (chuỗi đường dẫn, mặc định rỗng).
    /// Giá trị nhập được chuẩn hóa bằng <c>SaveAsCommand.NormalizePath</c> rồi lưu vào
    /// <c>DraftingSettings.OnlineautosavepathPath</c>; nhập <c>.</c> (một dấu chấm) để xóa.
    /// </summary>
    public sealed class OnlineautosavepathCommand : CadCommandBase
    {
        public override string Name => "ONLINEAUTOSAVEPATH";

        public override void Start(CommandContext ctx)
        {
            // ResolvePath trims the value and maps null to empty, so an unset path shows as
            // (trống) in the prompt.
            string current = ResolvePath(ctx.Settings);
            Prompt = "ONLINEAUTOSAVEPATH (onlineautosavepath) <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            return SetOnlineautosavepathPath(input, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("ONLINEAUTOSAVEPATH: đã hủy.");
            base.OnCancel(ctx);
        }

        // ---- shared logic ----

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.OnlineautosavepathLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// The dot check runs before the blank check and tests the normalized result, so clearing
        /// works only when NormalizePath returns "." for that input.
        /// </summary>
        public static CommandResult SetOnlineautosavepathPath(string rawPath, CommandContext ctx)
        {
            string path = NormalizePath(rawPath);
            if (path == ".")
            {
                ctx.Settings.OnlineautosavepathPath = "";
                return Finish(ctx);
            }
            // This branch is reached when normalization yields empty or whitespace. The stored
            // setting stays as it was.
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg("ONLINEAUTOSAVEPATH: cần giá trị đường dẫn / tên (hoặc . để xóa).");
                return CommandResult.Continue;
            }
            ctx.Settings.OnlineautosavepathPath = path;
            return Finish(ctx);
        }

        /// <summary>
        /// Without a path argument nothing is changed and the last-run flag is not set. This
        /// overload only reports.
        /// </summary>
        public static CommandResult RunOnlineautosavepath(CommandContext ctx)
            => ReportCurrent(ctx);

        public static CommandResult RunOnlineautosavepath(string rawPath, CommandContext ctx)
            => SetOnlineautosavepathPath(rawPath, ctx);

        public static string NormalizePath(string? raw)
            => SaveAsCommand.NormalizePath(raw ?? "");

        public static string ResolvePath(DraftingSettings settings)
            => (settings.OnlineautosavepathPath ?? "").Trim();

        /// <summary>
        /// Only null is repaired. Any other string, including one with surrounding spaces, is kept,
        /// and ResolvePath trims it only for display.
        /// </summary>
        public static void EnsureDefaults(DraftingSettings settings)
        {
            // null ⇒ chuỗi rỗng.
            if (settings.OnlineautosavepathPath is null)
                settings.OnlineautosavepathPath = "";
        }

        public static string FormatPathDisplay(string path)
            => string.IsNullOrEmpty(path) ? "(trống)" : path;

        public static string FormatStatus(DraftingSettings settings)
            => "ONLINEAUTOSAVEPATH hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
                + ", lastRun=" + (settings.OnlineautosavepathLastRun ? "true" : "false");

        /// <summary>
        /// After clearing with a dot, the empty path is shown as (trống).
        /// </summary>
        public static string FormatRecorded(DraftingSettings settings)
            => "ONLINEAUTOSAVEPATH = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
