/*
 * Keeps the CELCOLOR setting as an integer from 0 to 256, where 0 is labelled BYBLOCK and 256, the
 * default, ByLayer. Input may be the BYLAYER keyword, anything AciColor.TryParse accepts, or a
 * plain integer, and the result must fall in range before it is written. Successful input goes
 * through Finish, which repairs storage, sets the last-run flag, reports and redraws; Enter only
 * repairs and reports. Display paths use ResolveCount, which substitutes 256 for an out-of-range
 * stored value without writing it.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// AutoCAD CELCOLOR — entity color shared with COLOR and CECOLOR.
    /// Accepts numeric ACI 0–256 (256 = ByLayer), BYLAYER, or color names.
    /// </summary>
    public sealed class CelcolorCommand : CadCommandBase
    {
        public const int DefaultCount = 256;
        public const int MinCount = 0;
        public const int MaxCount = 256;
        public const int ByLayer = 256;

        public override string Name { get { return "CELCOLOR"; } }

        public override void Start(CommandContext ctx)
        {
            // An out-of-range stored value appears here as 256 but is not written back until
            // ReportCurrent or Finish runs.
            int current = ResolveCount(ctx.Settings);
            Prompt = "CELCOLOR entity color <" + current +
                     "> (ACI 0-255, 256=ByLayer / BYLAYER / tên màu):";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string input = (text ?? "").Trim();
            if (input.Length == 0)
            {
                return OnEnter(ctx);
            }

            int count;
            if (!TryParseCount(input, out count))
            {
                ctx.Msg("CELCOLOR: chỉ số ACI phải 0–255, 256 (ByLayer), hoặc tên màu hợp lệ.");
                return CommandResult.Continue;
            }

            ctx.Settings.CelcolorCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("CELCOLOR: đã hủy.");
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
            ctx.Settings.CelcolorLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunCelcolor(CommandContext ctx)
        {
            return RunCelcolor(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunCelcolor(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("CELCOLOR: chỉ số ACI phải 0–255, 256 (ByLayer), hoặc tên màu hợp lệ.");
                return CommandResult.Continue;
            }

            ctx.Settings.CelcolorCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.CelcolorCount))
            {
                settings.CelcolorCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.CelcolorCount))
            {
                return DefaultCount;
            }

            return settings.CelcolorCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            // Starts at 256, so a false return from the whitespace check leaves count at ByLayer.
            count = DefaultCount;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string trimmed = input.Trim();
            // The keyword is checked first, so "bylayer" in any letter case gives 256 without
            // consulting AciColor.
            if (trimmed.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
            {
                count = ByLayer;
                return true;
            }

            string err;
            // When AciColor accepts the text, its index is still range-checked here. The integer
            // parse below runs only when AciColor rejects the text.
            if (AciColor.TryParse(trimmed, out count, out err))
            {
                return IsValidCount(count);
            }

            // A fallback for numeric text that AciColor did not accept. For example, "300" ends up
            // as 300 on either path and is then refused by IsValidCount.
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatCelcolorLabel(int count)
        {
            // 0 and 256 get fixed labels; every other index is described by AciColor.
            if (count == 0)
            {
                return "BYBLOCK (0)";
            }

            if (count == ByLayer)
            {
                return "256 (ByLayer)";
            }

            return AciColor.Describe(count);
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            // The number and its label both come from ResolveCount, so they always describe the
            // same in-range value.
            return "CELCOLOR hiện tại: count="
                + ResolveCount(settings)
                + " " + FormatCelcolorLabel(ResolveCount(settings))
                + ", lastRun=" + (settings.CelcolorLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "CELCOLOR = " + ResolveCount(settings)
                + " (chung một ô nhớ với COLOR và CECOLOR).";
        }
    }
}
