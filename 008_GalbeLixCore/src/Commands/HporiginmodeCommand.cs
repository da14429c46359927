/*
 * Stores the hatch origin mode as an integer from 0 to 5 in DraftingSettings.HporiginmodeCount.
 * The mode can be typed as a number or as a case-insensitive name or abbreviation such as "TR" or
 * "Top-Right". Text from OnText and from the string RunHporiginmode overload is decoded by
 * TryParseInput, which tries names before numbers. Unknown or out-of-range input gets a usage
 * message and a Continue result, so the prompt stays open. Each accepted value goes through
 * Finish, which repairs the setting, sets HporiginmodeLastRun, prints the mode with its label and
 * requests a redraw. ResolveCount reads with a fallback to 0 and leaves settings unchanged,
 * whereas EnsureDefaults writes that fallback back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    public sealed class HporiginmodeCommand : CadCommandBase
    {
        /// <summary>
        /// Mode 0 (UseHporigin) is the fallback for any stored value outside MinCount..MaxCount.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 5;

        public override string Name => "HPORIGINMODE";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            // The prompt lists the numeric codes with the same labels that CountToLabel and
            // TryParseTypeName use.
            Prompt = $"HPORIGINMODE (0=UseHporigin, 1=BottomLeft, 2=BottomRight, 3=TopRight, 4=TopLeft, 5=Center) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            // An unknown word or a number outside 0–5 leads to the usage message and leaves the
            // setting unchanged.
            if (!TryParseInput(t, out int count) || !IsValidCount(count))
            {
                ctx.Msg("HPORIGINMODE: dùng 0–5 hoặc UseHporigin/BottomLeft/BottomRight/TopRight/TopLeft/Center (H/BL/BR/TR/TL/C).");
                return CommandResult.Continue;
            }

            ctx.Settings.HporiginmodeCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPORIGINMODE: đã hủy.");
            base.OnCancel(ctx);
        }

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            // An out-of-range stored mode may be reset to 0 before printing, so reporting can
            // change settings.
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HporiginmodeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHporiginmode(CommandContext ctx)
        {
            // Re-applies the resolved current mode without new input. An invalid stored value
            // becomes 0, and the last-run flag is set.
            int current = ResolveCount(ctx.Settings);
            return RunHporiginmode(current, ctx);
        }

        public static CommandResult RunHporiginmode(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("HPORIGINMODE: dùng 0–5 hoặc UseHporigin/BottomLeft/BottomRight/TopRight/TopLeft/Center (H/BL/BR/TR/TL/C).");
                return CommandResult.Continue;
            }

            ctx.Settings.HporiginmodeCount = count;
            return Finish(ctx);
        }

        public static CommandResult RunHporiginmode(string input, CommandContext ctx)
        {
            if (!TryParseInput(input, out int count) || !IsValidCount(count))
            {
                ctx.Msg("HPORIGINMODE: dùng 0–5 hoặc UseHporigin/BottomLeft/BottomRight/TopRight/TopLeft/Center (H/BL/BR/TR/TL/C).");
                return CommandResult.Continue;
            }

            ctx.Settings.HporiginmodeCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only out-of-range values are replaced; a valid mode is left as is.
            if (!IsValidCount(settings.HporiginmodeCount))
                settings.HporiginmodeCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.HporiginmodeCount))
                return DefaultCount;
            return settings.HporiginmodeCount;
        }

        /// <summary>Parses numeric 0–5 or legacy type name.</summary>
        /// <param name="input">Thuộc tính nhập.</param>
        /// <param name="count">Số nguyên.</param>
        /// <returns>Kết quả xử lý.</returns>
        public static bool TryParseInput(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string raw = input.Trim();
            // Names are matched before numbers, so inputs such as "H" or "C" never reach
            // int.TryParse.
            if (TryParseTypeName(raw, out count))
                return true;

            // Invariant parsing is tried first, then the current culture. NumberStyles.Integer
            // allows surrounding whitespace and a leading sign, so "+3" gives 3, while "-1" parses
            // but fails the range check.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

            return IsValidCount(count);
        }

        public static bool TryParseTypeName(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
                return false;

            string t = input.Trim();
            // Comparisons are ordinal and case-insensitive, so "tr", "TR" and "topright" all map
            // to 3. Each mode accepts a short code and a full name, and each corner also accepts a
            // hyphenated form.
            if (t.Equals("H", StringComparison.OrdinalIgnoreCase)
                || t.Equals("UseHporigin", StringComparison.OrdinalIgnoreCase))
            {
                count = 0;
                return true;
            }

            if (t.Equals("BL", StringComparison.OrdinalIgnoreCase)
                || t.Equals("BottomLeft", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Bottom-Left", StringComparison.OrdinalIgnoreCase))
            {
                count = 1;
                return true;
            }

            if (t.Equals("BR", StringComparison.OrdinalIgnoreCase)
                || t.Equals("BottomRight", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Bottom-Right", StringComparison.OrdinalIgnoreCase))
            {
                count = 2;
                return true;
            }

            if (t.Equals("TR", StringComparison.OrdinalIgnoreCase)
                || t.Equals("TopRight", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Top-Right", StringComparison.OrdinalIgnoreCase))
            {
                count = 3;
                return true;
            }

            if (t.Equals("TL", StringComparison.OrdinalIgnoreCase)
                || t.Equals("TopLeft", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Top-Left", StringComparison.OrdinalIgnoreCase))
            {
                count = 4;
                return true;
            }

            // Center additionally accepts the three-letter form "CEN".
            if (t.Equals("C", StringComparison.OrdinalIgnoreCase)
                || t.Equals("CEN", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Center", StringComparison.OrdinalIgnoreCase))
            {
                count = 5;
                return true;
            }

            // Unknown words return false with count left at 0, so the caller falls through to
            // numeric parsing.
            return false;
        }

        public static bool IsValidCount(int count)
            => count >= MinCount && count <= MaxCount;

        /// <summary>
        /// Labels match the names TryParseTypeName accepts; a value outside 0–5 is shown as its
        /// bare number.
        /// </summary>
        public static string CountToLabel(int count)
            => count switch
            {
                0 => "UseHporigin",
                1 => "BottomLeft",
                2 => "BottomRight",
                3 => "TopRight",
                4 => "TopLeft",
                5 => "Center",
                _ => count.ToString(CultureInfo.InvariantCulture)
            };

        /// <summary>
        /// Combines the code with its label; for example, 3 gives "3 (TopRight)", and an
        /// out-of-range value gives only the number.
        /// </summary>
        public static string FormatCount(int count)
            => count switch
            {
                0 => "0 (UseHporigin)",
                1 => "1 (BottomLeft)",
                2 => "2 (BottomRight)",
                3 => "3 (TopRight)",
                4 => "4 (TopLeft)",
                5 => "5 (Center)",
                _ => count.ToString(CultureInfo.InvariantCulture)
            };

        /// <summary>
        /// Both the number and the label come from ResolveCount, so a corrupt stored value is shown
        /// as 0 (UseHporigin) rather than as stored.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"HPORIGINMODE hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.HporiginmodeLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => $"HPORIGINMODE = {ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}) (HATCH dùng).";
    }
}
