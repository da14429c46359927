/*
 * Stores a unit mode of 0 or 1, labelled Format and Input, in DraftingSettings and reports it;
 * display formatting is not changed here. Text input is tried first as a name, then as an integer.
 * A valid value goes through SetUnitmode to Finish, which sets UnitmodeLastRun, sends a message
 * and redraws. Invalid input leaves the setting unchanged and returns Continue. ResolveCount falls
 * back to 0 without writing, while EnsureDefaults writes that fallback into settings.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// UNITMODE — ghi nhận unit display mode 0-1.
    /// Metadata-only: không đổi display format của length/area/angle trong UI.
    /// </summary>
    public sealed class UnitmodeCommand : CadCommandBase
    {
        public override string Name => "UNITMODE";

        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override void Start(CommandContext ctx)
        {
            var current = ResolveCount(ctx.Settings);
            // The prompt shows the resolved value, so a bad stored value appears as 0.
            Prompt = $"UNITMODE (0=Format, 1=Input) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var input = (text ?? "").Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            if (!TryParseCount(input, out var count))
            {
                ctx.Msg("UNITMODE: dùng 0 (Format) hoặc 1 (Input).");
                return CommandResult.Continue;
            }

            // TryParseCount has already checked the range; SetUnitmode's own check matters only
            // for direct callers.
            return SetUnitmode(count, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("UNITMODE: đã hủy.");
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
            ctx.Settings.UnitmodeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetUnitmode(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("UNITMODE: dùng 0 (Format) hoặc 1 (Input).");
                return CommandResult.Continue;
            }

            ctx.Settings.UnitmodeCount = count;
            return Finish(ctx);
        }

        public static CommandResult RunUnitmode(CommandContext ctx)
            => RunUnitmode(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunUnitmode(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("UNITMODE: dùng 0 (Format) hoặc 1 (Input).");
                return CommandResult.Continue;
            }

            ctx.Settings.UnitmodeCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // A stored 0 or 1 is left unchanged.
            if (!IsValidCount(settings.UnitmodeCount))
                settings.UnitmodeCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
            => IsValidCount(settings.UnitmodeCount) ? settings.UnitmodeCount : DefaultCount;

        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var raw = input.Trim();
            // Names are checked before numbers, so F, fo or FORMAT give 0 and i, In or input give
            // 1, in any letter case.
            if (TryParseUnitName(raw, out count))
                return true;

            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // Numeric input is still range-checked: 2 and -1 parse but return false.
            return IsValidCount(count);
        }

        public static bool TryParseUnitName(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            var raw = input.Trim();
            // Only these exact forms match after trimming. Forms such as For or Inp are not
            // matched here and then fail the numeric parse as well.
            if (raw.Equals("F", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("FO", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("Format", StringComparison.OrdinalIgnoreCase))
            {
                count = 0;
                return true;
            }

            if (raw.Equals("I", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("IN", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("Input", StringComparison.OrdinalIgnoreCase))
            {
                count = 1;
                return true;
            }

            return false;
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Any other number is printed as plain digits, but FormatStatus only passes 0 or 1 because
        /// ResolveCount falls back to 0.
        /// </summary>
        public static string CountToLabel(int count)
            => count switch
            {
                0 => "Format",
                1 => "Input",
                _ => count.ToString(CultureInfo.InvariantCulture)
            };

        /// <summary>
        /// Joins the number and label for the recorded message: 1 gives 1 (Input).
        /// </summary>
        public static string FormatCount(int count)
            => count switch
            {
                0 => "0 (Format)",
                1 => "1 (Input)",
                _ => count.ToString(CultureInfo.InvariantCulture)
            };

        public static string FormatStatus(DraftingSettings settings)
            => $"UNITMODE hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), " +
               $"lastRun={(settings.UnitmodeLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"UNITMODE = {FormatCount(ResolveCount(settings))}.";
    }
}
