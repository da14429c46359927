/*
 * Reads and sets the VTTYPE view-transition style, an integer from 0 to 2 kept in
 * ctx.Settings.VttypeCount. Start prompts with the stored value, or with 1 when the stored value
 * is out of range. Empty input only reports the state. A valid number is stored, and Finish marks
 * the setting as run, prints it and redraws; bad input prints an error and keeps the command open.
 * RunVttype offers the same path to callers that have no text input.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Kiểu chuyển view (VTTYPE): 0 tắt, 1 mượt, 2 nhanh.</summary>
    public sealed class VttypeCommand : CadCommandBase
    {
        public override string Name => "VTTYPE";

        /// <summary>Phạm vi cho phép.</summary>
        public const int DefaultCount = 1;
        /// <summary>
        /// IsValidCount accepts MinCount to MaxCount inclusive. DefaultCount must stay inside that
        /// range, because EnsureDefaults writes it over invalid values.
        /// </summary>
        public const int MinCount = 0;
        public const int MaxCount = 2;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            Prompt = $"VTTYPE (kiểu chuyển view 0=tắt 1=mượt 2=nhanh) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("VTTYPE: kiểu chuyển view phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.VttypeCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("VTTYPE: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>
        /// Completes without setting VttypeLastRun or redrawing, but EnsureDefaults may still
        /// overwrite an out-of-range stored value with 1.
        /// </summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.VttypeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the current value: a stored 7 resolves to 1, so 1 is stored and the command
        /// is recorded as run.
        /// </summary>
        public static CommandResult RunVttype(CommandContext ctx) =>
            RunVttype(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunVttype(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("VTTYPE: kiểu chuyển view phải là số nguyên từ 0 đến 2.");
                return CommandResult.Continue;
            }

            ctx.Settings.VttypeCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.VttypeCount))
                settings.VttypeCount = DefaultCount;
        }

        /// <summary>
        /// Unlike EnsureDefaults, this leaves the settings untouched, so prompts and status text
        /// can show 1 for a bad stored value without changing it.
        /// </summary>
        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.VttypeCount))
                return DefaultCount;
            return settings.VttypeCount;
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

            // Out-of-range numbers return false but leave the parsed value in count; for example,
            // "5" gives false with count 5. A failed parse leaves 0.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) =>
            count >= MinCount && count <= MaxCount;

        public static string FormatStatus(DraftingSettings settings) =>
            $"VTTYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VttypeLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings) =>
            $"VTTYPE = {ResolveCount(settings)}.";
    }
}
