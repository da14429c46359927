/*
 * Reports the viewport setup: model space always has one viewport, and the report also counts
 * paper-space viewports and named viewport configurations. Start prints that report. Typing ?, L
 * or LIST prints the twelve standard configuration names and hands over to ViewportsCommand.List.
 * A known configuration name is refused with a pointer to MVIEW, and Enter ends the command.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// VPORTS — báo cấu hình viewport. Model space chỉ có một khung nhìn;
    /// chia nhiều khung thì dùng MVIEW ở paper space.
    /// </summary>
    public sealed class VportsCommand : CadCommandBase
    {
        public override string Name => "VPORTS";

        public override void Start(CommandContext ctx)
        {
            Prompt = "VPORTS [?=liệt kê cấu hình] <single>:";
            foreach (var line in FormatReport(ctx.Document, ctx.Settings))
                ctx.Msg(line);
        }

        /// <summary>
        /// Enter accepts the &lt;single&gt; default, which needs no change, so the command just
        /// ends.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = text.Trim();
            if (input.Length == 0) return CommandResult.Completed;

            // '?' must match exactly, while L and LIST ignore case; the result of
            // ViewportsCommand.List becomes this command's result.
            if (input == "?" || input.Equals("L", StringComparison.OrdinalIgnoreCase)
                || input.Equals("LIST", StringComparison.OrdinalIgnoreCase))
            {
                EchoConfigurations(ctx);
                return ViewportsCommand.List(ctx);
            }
            // Even a recognised configuration changes nothing; the command explains why and ends.
            if (IsKnownConfiguration(input))
            {
                ctx.Msg($"VPORTS: '{input}' chưa dùng được — model space của ZalleTia chỉ có một khung nhìn.");
                ctx.Msg("VPORTS: chia nhiều khung thì dùng MVIEW ở paper space (TILEMODE 0).");
                return CommandResult.Completed;
            }
            // Unrecognised text keeps the command open for another try.
            ctx.Msg("VPORTS: gõ ? để xem cấu hình, hoặc Enter để thoát.");
            return CommandResult.Continue;
        }

        public static void EchoConfigurations(CommandContext ctx)
        {
            ctx.Msg("VPORTS: các cấu hình khung nhìn tiêu chuẩn — "
                + string.Join(", ", AvailableConfigurations()));
            ctx.Msg("VPORTS: hiện chỉ Single chạy được trong ZalleTia.");
        }

        /// <summary>
        /// A new array is built on every call; the echo and the name check both read from it.
        /// </summary>
        public static IReadOnlyList<string> AvailableConfigurations()
            => new[]
            {
                "Single", "Two: Vertical", "Two: Horizontal",
                "Three: Right", "Three: Left", "Three: Above", "Three: Below",
                "Three: Vertical", "Three: Horizontal",
                "Four: Equal", "Four: Left", "Four: Right",
            };

        /// <summary>Khớp tên đầy đủ hoặc vế sau dấu hai chấm (Equal trong "Four: Equal").</summary>
        public static bool IsKnownConfiguration(string input)
        {
            var token = input.Trim();
            foreach (var config in AvailableConfigurations())
            {
                if (config.Equals(token, StringComparison.OrdinalIgnoreCase)) return true;
                var parts = config.Split(':');
                // parts[^1] is the text after the last colon, or the whole name when there is
                // none, as for Single. For example, 'vertical' matches 'Two: Vertical', but
                // 'Three' matches nothing.
                if (parts[^1].Trim().Equals(token, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static IReadOnlyList<string> FormatReport(ProjectDocument doc, DraftingSettings settings)
        {
            // Only TileMode 1 counts as model space; any other value is reported as paper space.
            var space = settings.TileMode == 1 ? "model space (TILEMODE 1)" : "paper space (TILEMODE 0)";
            int configured = doc.NamedViewportConfigs.Count;
            return new[]
            {
                $"VPORTS — {space}: model space có đúng 1 viewport (ZalleTia không chia ô model space).",
                $"VPORTS: paper space đang có {doc.PaperViewports.Count} viewport, {configured} cấu hình đã đặt tên.",
                "VPORTS: gõ ? để xem danh sách cấu hình; MVIEW tạo viewport paper space, VIEWPORTS lưu/khôi phục cấu hình.",
            };
        }
    }
}
