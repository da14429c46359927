using System;
using System.Globalization;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Lenh QAFLAGS: dat co quick-access (bitmask) luu vao settings.QaflagsCount,
    /// cung voi co QaflagsLastRun. Khoang hop le: 0 .. 32767.
    ///
    /// Enter ngay: giu evrofen gia tri va bao cao trang thai. Nhap so: dat gia tri
    /// moi, dat LastRun va ghi nhan.
    /// </summary>
    public sealed class QaflagsCommand : CadCommandBase
    {
        /// <summary>
        /// Value used whenever the stored QaflagsCount lies outside MinCount..MaxCount, both for
        /// display and when EnsureDefaults repairs the setting.
        /// </summary>
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        /// <summary>
        /// Upper bound of the accepted flag bitmask; values above it are rejected on input and
        /// reset to DefaultCount when stored.
        /// </summary>
        public const int MaxCount = 32767;

        public override string Name => "QAFLAGS";

        public override void Start(CommandContext ctx)
        {
            // ResolveCount only reads, so starting the command never rewrites an out-of-range
            // stored value; the prompt shows 0 for it instead.
            int current = ResolveCount(ctx.Settings);
            Prompt = $"QAFLAGS (c\u1edd QA 0-32767) <{current}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Enter ngay hien tai -> khong doi; bao cao trang thai.
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Null text is treated like empty input, so it reports the current state rather than
            // failing.
            string trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return OnEnter(ctx);
            }

            // A rejected entry keeps the command running with the same prompt so the user can
            // retry; nothing in settings changes.
            if (!TryParseCount(trimmed, out int count))
            {
                ctx.Msg("QAFLAGS: c\u1edd QA ph\u1ea3i l\u00e0 s\u1ed1 nguy\u00ean t\u1eeb 0 \u0111\u1ebfn 32767.");
                return CommandResult.Continue;
            }

            // count is already range-checked by TryParseCount, so EnsureDefaults inside Finish
            // leaves it as entered.
            ctx.Settings.QaflagsCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("QAFLAGS: đã hủy.");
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
            // Repairs an out-of-range stored value before LastRun is set, so the recorded message
            // and the stored value agree.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.QaflagsLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Chay lenh voi gia tri hien tai.</summary>
        public static CommandResult RunQaflags(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            return RunQaflags(current, ctx);
        }

        /// <summary>Chay lenh voi gia tri chi dinh truc tiep.</summary>
        public static CommandResult RunQaflags(int count, CommandContext ctx)
        {
            // Direct callers bypass TryParseCount, so the range is checked again here before
            // anything is written.
            if (!IsValidCount(count))
            {
                ctx.Msg("QAFLAGS: cờ QA phải là số nguyên từ 0 đến 32767.");
                return CommandResult.Continue;
            }

            ctx.Settings.QaflagsCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.QaflagsCount))
            {
                settings.QaflagsCount = DefaultCount;
            }
        }

        public static int ResolveCount(DraftingSettings settings)
        {
            return IsValidCount(settings.QaflagsCount) ? settings.QaflagsCount : DefaultCount;
        }

        /// <summary>Phan tich input thanh so evrofen hop le tu 0..32767.</summary>
        public static bool TryParseCount(string? input, out int count)
        {
            count = 0;
            // Null, empty and whitespace-only input all fail here, which also makes the Trim below
            // safe.
            if (string.IsNullOrWhiteSpace(input)) return false;

            string trimmed = input.Trim();
            // Invariant culture is tried first, so plain digits parse the same on every machine;
            // the current culture is only a fallback. For example, "32768" parses but is then
            // rejected by IsValidCount.
            if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                return false;
            }

            // Parsing success alone is not enough; a number outside 0..32767 still returns false,
            // with count holding the parsed value.
            return IsValidCount(count);
        }

        public static bool IsValidCount(int count)
        {
            return count >= MinCount && count <= MaxCount;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"QAFLAGS hiện tại: count={ResolveCount(settings)}, "
                 + $"lastRun={(settings.QaflagsLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"QAFLAGS = {ResolveCount(settings)}.";
        }
    }
}
