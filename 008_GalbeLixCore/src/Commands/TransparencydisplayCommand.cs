/*
 * Shows or changes TRANSPARENCYDISPLAY, a value stored in
 * DraftingSettings.TransparencydisplayCount that may only be 0 or 1, with 1 used when the stored
 * value is anything else. Prompt text is parsed, range-checked and stored. Finish then sets
 * TransparencydisplayLastRun, prints the value and redraws the view. RunTransparencydisplay
 * applies a given value through the same check and Finish. ResolveCount supplies the value for the
 * prompt and both messages without changing settings, and EnsureDefaults is the step that writes
 * the fallback back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>TRANSPARENCYDISPLAY: transparencydisplay hien thi kha nang an hien = 1.</summary>
    public sealed class TransparencydisplayCommand : CadCommandBase
    {
        public override string Name => "TRANSPARENCYDISPLAY";
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override void Start(CommandContext ctx)
        {
            // A stored 7 displays as <1> without being changed.
            var current = ResolveCount(ctx.Settings);
            Prompt = $"TRANSPARENCYDISPLAY (hiển thị độ trong suốt 0=tắt 1=bật) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = (text ?? "").Trim();
            // Whitespace-only or null text counts as empty and reports the value instead of
            // setting it.
            if (raw.Length == 0) return OnEnter(ctx);
            if (!TryParseCount(raw, out var count))
            {
                ctx.Msg("TRANSPARENCYDISPLAY: hiển thị độ trong suốt phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            // Only a parsed value within 0..1 reaches this assignment.
            ctx.Settings.TransparencydisplayCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("TRANSPARENCYDISPLAY: đã hủy.");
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
            // Also covers direct calls to Finish, where nothing upstream checked the stored value.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.TransparencydisplayLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Writes back the resolved value, turning an invalid stored value into 1.
        /// </summary>
        public static CommandResult RunTransparencydisplay(CommandContext ctx)
            => RunTransparencydisplay(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunTransparencydisplay(int count, CommandContext ctx)
        {
            // Example: 2 fails here, so the message is printed and the stored value and
            // TransparencydisplayLastRun stay as they were.
            if (!IsValidCount(count))
            {
                ctx.Msg("TRANSPARENCYDISPLAY: hiển thị độ trong suốt phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.TransparencydisplayCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.TransparencydisplayCount))
                settings.TransparencydisplayCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.TransparencydisplayCount)
                ? settings.TransparencydisplayCount
                : DefaultCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var raw = input.Trim();
            // Example: "1" passes the invariant parse directly, while "one" fails in both cultures
            // and returns false with count 0.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

        public static string FormatStatus(DraftingSettings settings)
        {
            // The stored lastRun flag is printed as is, unlike the count.
            return $"TRANSPARENCYDISPLAY hiện tại: count={ResolveCount(settings)}, " +
                   $"lastRun={(settings.TransparencydisplayLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
            => $"TRANSPARENCYDISPLAY = {ResolveCount(settings)} (vùng vẽ dùng).";
    }
}
