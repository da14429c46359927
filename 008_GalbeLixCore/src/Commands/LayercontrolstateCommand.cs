// ============================================================
//  LayercontrolstateCommand.cs
//  LAYERCONTROLSTATE — trạng thái layer control (int 0-1). DefaultCount 1. Ctx.Settings.LayercontrolstateLastRun.
//  Lưu DraftingSettings.LayercontrolstateCount — MVP PARTIAL
// ============================================================
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// LAYERCONTROLSTATE — trạng thái layer control (MVP PARTIAL).
    /// </summary>
    public sealed class LayercontrolstateCommand : CadCommandBase
    {
        /// <summary>
        /// The valid range is 0 to 1 inclusive. DefaultCount is used whenever the stored
        /// LayercontrolstateCount falls outside it.
        /// </summary>
        public const int DefaultCount = 1;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "LAYERCONTROLSTATE";

        /// <summary>
        /// The prompt shows the resolved count, so an out-of-range stored value such as 5 appears
        /// as &lt;1&gt;. Start writes nothing to settings.
        /// </summary>
        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = "LAYERCONTROLSTATE (trạng thái layer control 0-1) <"
                + current + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        /// <summary>
        /// Empty or null text reports the current state. Text that does not parse, or parses
        /// outside 0-1, prints the range error and returns Continue, leaving settings as they were.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return OnEnter(ctx);
            }

            int count;
            if (!TryParseCount(trimmed, out count))
            {
                ctx.Msg("LAYERCONTROLSTATE: trạng thái layer control phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            // Only a count already checked by TryParseCount reaches this assignment.
            ctx.Settings.LayercontrolstateCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("LAYERCONTROLSTATE: đã hủy.");
            base.OnCancel(ctx);
        }

        /// <summary>
        /// EnsureDefaults writes DefaultCount back if the stored count is out of range, before the
        /// status is printed.
        /// </summary>
        public static CommandResult ReportCurrent(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Msg(FormatStatus(ctx.Settings));
            return CommandResult.Completed;
        }

        /// <summary>
        /// Common end for OnText and RunLayercontrolstate: it repairs the stored count, sets
        /// LayercontrolstateLastRun, prints the recorded value and asks for a redraw.
        /// </summary>
        public static CommandResult Finish(CommandContext ctx)
        {
            EnsureDefaults(ctx.Settings);
            ctx.Settings.LayercontrolstateLastRun = true;

            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Re-applies the resolved stored count, falling back to 1 when the stored value is
        /// invalid.
        /// </summary>
        public static CommandResult RunLayercontrolstate(CommandContext ctx)
        {
            return RunLayercontrolstate(ResolveCount(ctx.Settings), ctx);
        }

        /// <summary>
        /// Validates before writing, since a caller can pass any int, such as -1 or 2, which is
        /// reported and not stored.
        /// </summary>
        public static CommandResult RunLayercontrolstate(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("LAYERCONTROLSTATE: trạng thái layer control phải là số nguyên từ 0 đến 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.LayercontrolstateCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            if (!IsValidCount(settings.LayercontrolstateCount))
            {
                settings.LayercontrolstateCount = DefaultCount;
            }
        }

        /// <summary>
        /// Read-only counterpart of EnsureDefaults: it returns 1 for an invalid stored count but
        /// leaves the field alone.
        /// </summary>
        public static int ResolveCount(DraftingSettings settings)
        {
            if (!IsValidCount(settings.LayercontrolstateCount))
            {
                return DefaultCount;
            }
            return settings.LayercontrolstateCount;
        }

        /// <summary>
        /// NumberStyles.Integer permits surrounding white space and a leading sign, so " +1 " gives
        /// 1. "1.0" fails both the invariant and current-culture parses. "2" parses, but the range
        /// check fails and the method returns false.
        /// </summary>
        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            string trimmed = input.Trim();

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

        /// <summary>
        /// Reports the resolved count rather than the raw field, together with the last-run flag.
        /// </summary>
        public static string FormatStatus(DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            return "LAYERCONTROLSTATE hiện tại: count=" + count
                + ", lastRun=" + (settings.LayercontrolstateLastRun ? "true" : "false");
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return "LAYERCONTROLSTATE = " + ResolveCount(settings) + ".";
        }
    }
}
