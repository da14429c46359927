/*
 * Shows or sets the hatch line type mode, an int in DraftingSettings.HplinetypeCount that must be
 * 0 or 1. Start prompts with the resolved value. OnText parses the input and routes it through
 * Finish, while Enter only reports. Reads go through ResolveCount, which never writes, and repairs
 * go through EnsureDefaults, which replaces an out-of-range stored value with DefaultCount. Finish
 * sets HplinetypeLastRun, prints the recorded value and requests a redraw.
 */
using GalbeLix.Core;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands
{
    /// <summary>HPLINETYPE — hatch line type mode (0 or 1).</summary>
    public sealed class HplinetypeCommand : CadCommandBase
    {
        public const int DefaultCount = 0;
        public const int MinCount = 0;
        public const int MaxCount = 1;

        public override string Name => "HPLINETYPE";

        public override void Start(CommandContext ctx)
        {
            int current = ResolveCount(ctx.Settings);
            Prompt = $"HPLINETYPE kiểu nét hatch <{current}> (0=chặn nét đứt, 1=cho theo linetype):";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string? text, CommandContext ctx)
        {
            // Null is treated as empty. An empty or all-space entry behaves like Enter: it reports
            // the current value and completes without a change.
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                return OnEnter(ctx);
            }

            // A parse that yields an out-of-range number such as 2 still returns false. Nothing is
            // stored, and Continue is returned instead of Completed.
            if (!TryParseCount(t, out var count))
            {
                ctx.Msg("HPLINETYPE: mức kiểu nét hatch phải là 0 hoặc 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.HplinetypeCount = count;
            return Finish(ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPLINETYPE: đã hủy.");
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
            // Repairing before setting the flag means the recorded message never describes an
            // out-of-range value.
            EnsureDefaults(ctx.Settings);
            ctx.Settings.HplinetypeLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult RunHplinetype(CommandContext ctx)
        {
            // ResolveCount always returns 0 or 1, so the two-argument overload never reaches its
            // error branch here. The call just writes back the current or default mode and marks
            // the run.
            return RunHplinetype(ResolveCount(ctx.Settings), ctx);
        }

        public static CommandResult RunHplinetype(int count, CommandContext ctx)
        {
            if (!IsValidCount(count))
            {
                ctx.Msg("HPLINETYPE: mức kiểu nét hatch phải là 0 hoặc 1.");
                return CommandResult.Continue;
            }

            ctx.Settings.HplinetypeCount = count;
            return Finish(ctx);
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HplinetypeCount))
            {
                settings.HplinetypeCount = DefaultCount;
            }
        }

        public static int ResolveCount(Drafting.DraftingSettings settings)
        {
            if (!IsValidCount(settings.HplinetypeCount))
            {
                return DefaultCount;
            }

            return settings.HplinetypeCount;
        }

        public static bool TryParseCount(string input, out int count)
        {
            count = 0;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string t = input.Trim();
            // The invariant culture is tried first, then the current culture. NumberStyles.Integer
            // allows surrounding spaces and a leading sign, and text beyond int range fails both
            // parses. So "+1" parses to 1, while "99999999999" is rejected.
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

        public static string FormatHplinetypeLabel(int count)
        {
            // The fallback arm prints just the number. FormatStatus and FormatRecorded pass a
            // resolved 0 or 1, so they never reach it.
            return count switch
            {
                0 => "0 (chặn nét đứt trong hatch)",
                1 => "1 (cho nét pattern theo linetype)",
                _ => count.ToString(CultureInfo.InvariantCulture)
            };
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            // The label repeats the number, so a stored 1 shows as count=1 1 (...) before lastRun.
            return $"HPLINETYPE hiện tại: count={count} {FormatHplinetypeLabel(count)}, lastRun={(settings.HplinetypeLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            int count = ResolveCount(settings);
            return $"HPLINETYPE = {FormatHplinetypeLabel(count)} (có nơi khác đọc).";
        }
    }
}
