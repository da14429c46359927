/*
 * Shows or sets the hatch contour limit held in DraftingSettings.HpmaxcontoursCount, bounded to
 * 1–100000 with 10000 as the default. Interactive input arrives through OnText. The static Run
 * overloads give callers the same validate, store and Finish path without a prompt. The error
 * messages interpolate MinCount and MaxCount, and the prompt interpolates MaxCount, so changing
 * those constants changes the text too.
 */
using GalbeLix.Core;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    /// <summary>HPMAXCONTOURS — hatch max contours (default 10000, minimum 1).</summary>
    public sealed class HpmaxcontoursCommand : CadCommandBase
    {
        public const int DefaultCount = 10000;
        public const int MinCount = 1;
        /// <summary>
        /// Zero is excluded by MinCount = 1. Both 0 and 100001 fail IsValidCount and fall back to
        /// DefaultCount on read.
        /// </summary>
        public const int MaxCount = 100000;

        public override string Name => "HPMAXCONTOURS";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"HPMAXCONTOURS (hatch max contours 1-{MaxCount}) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string? text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                return OnEnter(ctx);
            }

            // A typed "0" parses but fails the range test, so the message is printed and Continue
            // is returned; the stored value is not touched.
            if (!TryParseCount(t, out var count))
            {
                ctx.Msg($"HPMAXCONTOURS: hatch max contours phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpmaxcontoursCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPMAXCONTOURS: đã hủy.");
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
            // EnsureDefaults writes DefaultCount back only when the stored value is out of range.
            // A valid value set just before this call is left alone.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HpmaxcontoursLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHpmaxcontours(CommandContext ctx)
        {
            // With no explicit value, the resolved one is reused. A stored 200000 resolves to
            // 10000, which the two-argument overload then stores and records.
            return RunHpmaxcontours(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunHpmaxcontours(int count, CommandContext ctx)
        {
            // Explicit values from callers get the same range check as typed ones. An invalid one
            // prints the message and returns Continue without storing anything.
            if (!IsValidCount(count))
            {
                ctx.Msg($"HPMAXCONTOURS: hatch max contours phải là số nguyên từ {MinCount} đến {MaxCount}.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpmaxcontoursCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxcontoursCount))
            {
                settings.HpmaxcontoursCount = DefaultCount;
            }
        }

        public static int ResolveCount(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HpmaxcontoursCount))
            {
                return DefaultCount;
            }

            return settings.HpmaxcontoursCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string t = input.Trim();
            // NumberStyles.Integer allows leading and trailing spaces and a sign, but not digit
            // group separators, so "10,000" is rejected.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            return $"HPMAXCONTOURS hiện tại: count={count}, lastRun={(settings.HpmaxcontoursLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            // FormatRecorded also goes through ResolveCount, so it reports the default instead of
            // a raw out-of-range value.
            return $"HPMAXCONTOURS = {ResolveCount(settings)}.";
        }
    }
}
