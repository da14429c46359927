using System;
using System.Globalization;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Lenh QAUCSLOCK: co khoa UCS luu vao settings.QaucslockCount, cung voi co
    /// QaucslockLastRun.
    ///
    /// QAUCSLOCK CHI chap nhan 0 hoac 1 (mac dinh 0) - nhap gia tri khac bi tu choi.
    /// </summary>
    public sealed class QaucslockCommand : CadCommandBase
    {
        /// <summary>
        /// Value used whenever the stored QaucslockCount is not 0 or 1, both for display and when
        /// EnsureDefaults repairs the setting.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        /// <summary>
        /// The lock is a two-state flag, so only 0 and 1 are valid; for example, an input of 2 is
        /// rejected and the stored value stays unchanged.
        /// </summary>
        public const int MaxCount = 1;

        public override string Name => "QAUCSLOCK";

        public override void Start(CommandContext ctx)
        {
            // Reading through ResolveCount leaves an invalid stored value in place; it is only
            // rewritten once ReportCurrent or Finish runs.
            int current = ResolveCount(ctx.Settings);
            Prompt = $"QAUCSLOCK (khoa QA UCS 0-1) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Enter ngay hien tai -> khong doi; bao cao trang thai.
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null text is treated like empty input and only reports the current state.
            string trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return OnEnter(ctx);
            }

            // On rejection the command stays open with Continue and the settings are left
            // untouched.
            if (!TryParseCount(trimmed, out int count))
            {
                ctx.Msg("QAUCSLOCK: khoa QA UCS phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.QaucslockCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("QAUCSLOCK: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Bao cao gia tri hien tai ma khong lam thay doi.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>Dat LastRun, bao cao gia tri da ghi nhan va ve lai.</summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            // Normalizes the stored value before LastRun is set, so the message always shows a
            // value in 0..1.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.QaucslockLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Chay lenh voi gia tri hien tai.</summary>
        public static CommandResult RunQaucslock(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            return RunQaucslock(current, ctx);
        }

        /// <summary>Chay lenh voi gia tri chi dinh truc tiep.</summary>
        public static CommandResult RunQaucslock(int count, CommandContext ctx)
        {
            // The overload taking a count skips parsing, so the 0..1 rule is enforced here as
            // well.
            if (!IsValidCount(count))
            {
                ctx.Msg("QAUCSLOCK: khoa QA UCS phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.QaucslockCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.QaucslockCount))
            {
                settings.QaucslockCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.QaucslockCount) ? settings.QaucslockCount : DefaultCount;
        }

        /// <summary>Phan tich input thanh so evrofen hop le 0..1.</summary>
        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string trimmed = input.Trim();
            // Invariant culture is tried first and the current culture only as a fallback; a
            // parsed value such as 5 still fails IsValidCount.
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

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"QAUCSLOCK hiện tại: count={ResolveCount(settings)}, "
                 + $"lastRun={(settings.QaucslockLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"QAUCSLOCK = {ResolveCount(settings)}.";
        }
    }
}
