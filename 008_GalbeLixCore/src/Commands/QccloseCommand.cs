using System;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Lenh QCCLOSE: ghi nhan viec dong QuickCalc.
    ///
    /// Khong co bang QuickCalc nao that su duoc dong; lenh chi tang so lan goi
    /// (QccloseCount), dat co QccloseLastRun va bao mot dong thong bao
    /// "QCCLOSE: khong co bang QuickCalc nao dang mo de dong (lan goi thu N)".
    ///
    /// Tra ve CommandResult.Completed.
    /// </summary>
    public sealed class QccloseCommand : CadCommandBase
    {
        /// <summary>
        /// Starting point of the call counter; a negative stored count is reset to this before
        /// incrementing.
        /// </summary>
        public const int DefaultCount = 0;
        /// <summary>
        /// No upper bound is defined, so the counter only grows; it wraps if incremented past
        /// int.MaxValue.
        /// </summary>
        public const int MinCount = 0;

        public override string Name => "QCCLOSE";

        public override void Start(CommandContext ctx)
        {
            // Start normalizes a negative stored counter right away, unlike the other two
            // commands, which only read it.
            EnsureDefaults(ctx.Settings);
            Prompt = "QCCLOSE (Enter/CLOSE = đóng QuickCalc, STATUS = báo):";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        /// <summary>
        /// Plain Enter counts as a close attempt and increments the counter; it does not just
        /// report.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx)
        {
            return Close(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return OnEnter(ctx);
            }

            // STATUS is checked before CLOSE; the two keyword sets do not overlap, so an input can
            // match at most one of them.
            if (IsStatusKeyword(trimmed))
            {
                return ReportCurrent(ctx);
            }

            if (IsCloseKeyword(trimmed))
            {
                return Close(ctx);
            }

            // Unknown input keeps the command open and does not change the counter.
            ctx.Msg("QCCLOSE: dùng Enter, CLOSE, hoặc STATUS.");
            return CommandResult.Continue;
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("QCCLOSE: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>Bao cao count hien tai ma khong lam thay doi.</summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Ghi nhan viec dong QuickCalc: tang Count, dat LastRun = true, bao cao
        /// va ve lai.
        /// </summary>
        public static CommandResult Close(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            // This repeats the check already made by EnsureDefaults, so the counter is at least 0
            // before the increment; for example, a stored -3 becomes 0 and then 1.
            if (ctx.Settings.QccloseCount < DefaultCount)
            {
                ctx.Settings.QccloseCount = DefaultCount;
            }

            // Each call adds exactly one, so FormatRecorded reports this call's ordinal, for
            // example "lần gọi thứ 1" on the first close.
            ctx.Settings.QccloseCount += 1;
            ctx.Settings.QccloseLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Tuong thich nguoc: chay Close va tra ve Completed.</summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            // Finish is not a plain status report here; it increments the counter exactly like
            // Close.
            return Close(ctx);
        }

        /// <summary>Chay lenh QCCLOSE (goi Close).</summary>
        public static CommandResult RunQcclose(CommandContext ctx)
        {
            return Close(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (settings.QccloseCount < DefaultCount)
            {
                settings.QccloseCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            // Read-only clamp for display; a negative stored count is shown as 0 without being
            // written back.
            return settings.QccloseCount >= DefaultCount ? settings.QccloseCount : DefaultCount;
        }

        /// <summary>Kiem tra input la tu khoa dong (CLOSE/C/YES/Y).</summary>
        public static bool IsCloseKeyword(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            string trimmed = input.Trim();
            // The comparison ignores case, so "close", "c", "yes" and "y" are all accepted.
            return trimmed.Equals("CLOSE", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("C", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("YES", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Kiem tra input la tu khoa trang thai (STATUS/?/S).</summary>
        public static bool IsStatusKeyword(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            string trimmed = input.Trim();
            return trimmed.Equals("STATUS", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("?", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("S", StringComparison.OrdinalIgnoreCase);
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"QCCLOSE hiện tại: count={ResolveCount(settings)}, "
                 + $"lastRun={(settings.QccloseLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            // Invariant formatting keeps the number free of culture-specific group separators, for
            // example 1234 rather than "1,234".
            return $"QCCLOSE: không có bảng QuickCalc nào đang mở để đóng "
                 + $"(lần gọi thứ {ResolveCount(settings).ToString(System.Globalization.CultureInfo.InvariantCulture)}).";
        }
    }
}
