/*
 * Keeps the OLE quality level, an integer from 0 to 3 with 3 as the fallback, plus a flag marking
 * that the command has recorded a value. Typed input goes through TryParseCount and then Finish,
 * while a blank entry or Enter goes to ReportCurrent, which only reports. ResolveCount reads the
 * stored value without changing it and returns DefaultCount when it is out of range.
 * EnsureDefaults writes that fallback back into the settings. The static Run overloads give other
 * code the same validate, store and finish path.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Mô phỏng <c>OLEQUALITY</c> (0 đơn sắc | 1 thấp | 2 cao | 3 tự động).
    /// Nhận số nguyên 0-3 (mặc định 3), lưu vào <c>DraftingSettings.OlequalityCount</c> và đánh dấu
    /// <c>OlequalityLastRun</c>.
    /// </summary>
    public sealed class OlequalityCommand : CadCommandBase
    {
        /// <summary>
        /// This is the fallback used by ResolveCount and EnsureDefaults whenever the stored count
        /// lies outside MinCount to MaxCount.
        /// </summary>
        public const int DefaultCount = 3;
        public const int MinCount = 0;
        public const int MaxCount = 3;

        public override string Name => "OLEQUALITY";

        public override void Start(CommandContext ctx)
        {
            int count = ResolveCount(ctx.Settings);
            Prompt = $"OLEQUALITY OLE quality level <{count}> (0=monochrome, 1=low, 2=high, 3=automatic):";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // A null text is treated as empty, so it reports the current level like Enter does.
            var input = (text ?? "").Trim();
            if (string.IsNullOrEmpty(input))
                return OnEnter(ctx);

            if (!TryParseCount(input, out var c))
            {
                ctx.Msg("OLEQUALITY: mức chất lượng OLE phải là số nguyên từ 0 đến 3.");
                return CommandResult.Continue;
            }

            ctx.Settings.OlequalityCount = c;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("OLEQUALITY: đã hủy.");
            base.OnCancel(ctx);
        }

        // ---- shared logic ----

        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Repairs an out-of-range stored count before setting the last-run flag, so the stored
        /// count and the reported count end up the same.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.OlequalityLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the current level, or 3 if the stored value is out of range, which also sets
        /// the last-run flag.
        /// </summary>
        public static CommandResult RunOlequality(CommandContext ctx)
            => RunOlequality(ResolveCount(ctx.Settings), ctx);

        public static CommandResult RunOlequality(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("OLEQUALITY: mức chất lượng OLE phải là số nguyên từ 0 đến 3.");
                return CommandResult.Continue;
            }
            ctx.Settings.OlequalityCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OlequalityCount))
                settings.OlequalityCount = DefaultCount;
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.OlequalityCount))
                return DefaultCount;
            return settings.OlequalityCount;
        }

        /// <summary>
        /// For example, "2" gives true with 2, "4" parses but gives false, and "abc" fails both
        /// cultures and gives false. On false the out value may still hold a parsed number, so
        /// callers use it only on true.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            var s = input.Trim();
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

        public static string FormatQualityLabel(int count) => count switch
        {
            0 => "0 (monochrome)",
            1 => "1 (low graphics)",
            2 => "2 (high graphics)",
            3 => "3 (automatic)",
            _ => count.ToString(CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Both the count and the label come from ResolveCount. A stored 9 is shown as count=3
        /// (automatic), while the settings keep 9 until EnsureDefaults runs.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
            => $"OLEQUALITY hiện tại: count={ResolveCount(settings)} {FormatQualityLabel(ResolveCount(settings))}, lastRun={(settings.OlequalityLastRun ? "true" : "false")}";

        public static string FormatRecorded(DraftingSettings settings)
            => "OLEQUALITY = " + FormatQualityLabel(ResolveCount(settings)) + ".";
    }
}
