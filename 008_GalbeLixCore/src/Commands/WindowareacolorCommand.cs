/*
 * Reads and sets WINDOWAREACOLOR, an ACI colour index from 1 to 255 kept in
 * ctx.Settings.WindowareacolorCount. Start prompts with the stored index, or with 5 when the
 * stored one is out of range. Blank input reports and completes. A valid index is stored, and
 * Finish sets WindowareacolorLastRun, prints it and redraws; rejected input prints the range and
 * keeps the command open. RunWindowareacolor stores an index the same way from code.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Chỉ số màu vùng cửa sổ ACI 1–255 (WINDOWAREACOLOR).</summary>
    public sealed class WindowareacolorCommand : CadCommandBase
    {
        public override string Name => "WINDOWAREACOLOR";

        /// <summary>Phạm vi cho phép.</summary>
        public const int DefaultCount = 5;
        /// <summary>
        /// Zero is outside the range, so a stored 0, like 256 or any negative number, resolves to
        /// DefaultCount 5.
        /// </summary>
        public const int MinCount = 1;
        public const int MaxCount = 255;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = $"WINDOWAREACOLOR (màu vùng cửa sổ ACI 1-255) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // Typing "0" or "300" fails here because TryParseCount range-checks after parsing, so
            // nothing is stored.
            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("WINDOWAREACOLOR: chỉ số màu vùng cửa sổ phải là số nguyên từ 1 đến 255.");
                return CommandResult.Continue;
            }

            ctx.Settings.WindowareacolorCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("WINDOWAREACOLOR: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// EnsureDefaults runs before the flag is set and the message is built, so an invalid
        /// stored index is replaced by 5 before it is reported.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.WindowareacolorLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Repairs and re-applies the current index: a stored 0 resolves to 5, which is stored and
        /// recorded as run.
        /// </summary>
        public static CommandResult RunWindowareacolor(CommandContext ctx) =>
            RunWindowareacolor(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunWindowareacolor(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("WINDOWAREACOLOR: chỉ số màu vùng cửa sổ phải là số nguyên từ 1 đến 255.");
                return CommandResult.Continue;
            }

            ctx.Settings.WindowareacolorCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.WindowareacolorCount))
                settings.WindowareacolorCount = DefaultCount;
        }

        /// <summary>
        /// Read-only fallback that returns 5 for an invalid index without writing it back, unlike
        /// EnsureDefaults.
        /// </summary>
        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.WindowareacolorCount))
                return DefaultCount;
            return settings.WindowareacolorCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var t = input.Trim();
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            // When this returns false because of the range, count keeps the parsed number; for
            // example, "256" leaves 256. An unparsable string leaves 0.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) =>
            count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings) =>
            $"WINDOWAREACOLOR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.WindowareacolorLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"WINDOWAREACOLOR = {ResolveCount(settings)}.";
    }
}
