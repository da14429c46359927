/*
 * Lets the user switch smooth view transitions on or off and set their duration in milliseconds,
 * both stored on ctx.Settings. Start shows the current state. OnText first tries the input as an
 * on/off word and only then as a duration, so "0" and "1" always mean OFF and ON. Either setter
 * writes one setting, reports both values, redraws and completes the command; unreadable input
 * keeps the command open.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Bật/tắt chuyển view mượt và thời lượng animation (VTOPTIONS).</summary>
    public sealed class VtOptionsCommand : CadCommandBase
    {
        public override string Name => "VTOPTIONS";

        public override void Start(CommandContext ctx)
        {
            Prompt = "VTOPTIONS [ON/OFF/thời lượng ms] <ON>:";
            ctx.Msg($"VTOPTIONS hiện tại: {FormatVtEnable(ctx.Settings.VtEnable)}, {ctx.Settings.VtDurationMs} ms");
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = text.Trim();
            // Blank input keeps the command waiting instead of finishing it; only OnEnter
            // completes it without changing anything.
            if (string.IsNullOrEmpty(t))
                return CommandResult.Continue;

            if (TryParseEnable(t, ctx.Settings.VtEnable, out var enable))
                return SetVtEnable(enable, ctx);

            // Reached only when the text is not an on/off word. For example, "250" sets 250 ms,
            // and "01", which is not the exact string "1", becomes 1 ms.
            if (TryParseDuration(t, out var duration))
                return SetVtDuration(duration, ctx);

            ctx.Msg("VTOPTIONS: dùng ON/O, OFF/F, 1/0, hoặc số mili giây ≥ 0.");
            return CommandResult.Continue;
        }

        public static CommandResult SetVtEnable(bool enable, CommandContext ctx)
        {
            ctx.Settings.VtEnable = enable;
            ctx.Msg(FormatStatus(enable, ctx.Settings.VtDurationMs));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetVtDuration(int durationMs, CommandContext ctx)
        {
            ctx.Settings.VtDurationMs = durationMs;
            ctx.Msg(FormatStatus(ctx.Settings.VtEnable, durationMs));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static bool TryParseEnable(string input, bool current, out bool enable)
        {
            // enable starts as the caller's current value, so a false return leaves it unchanged.
            // The input is compared without trimming and must not be null.
            enable = current;
            if (input.Length == 0)
                return false;

            if (input.Equals("ON", StringComparison.OrdinalIgnoreCase)
                || input.Equals("O", StringComparison.OrdinalIgnoreCase)
                || input == "1")
            {
                enable = true;
                return true;
            }
            if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase)
                || input.Equals("F", StringComparison.OrdinalIgnoreCase)
                || input == "0")
            {
                enable = false;
                return true;
            }
            return false;
        }

        public static bool TryParseDuration(string input, out int durationMs)
        {
            durationMs = 0;
            var t = (input ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return false;
            // 0 and 1 are reserved for OFF and ON, so they are refused as durations even when this
            // method is called on its own.
            if (t == "0" || t == "1")
                return false;
            // Invariant culture is tried first, then the current one. With NumberStyles.Integer,
            // only surrounding spaces and a leading sign are allowed, and values beyond int range
            // fail both parses.
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out v))
                return false;
            if (v < 0)
                return false;
            durationMs = v;
            return true;
        }

        public static string FormatVtEnable(bool enable) => enable ? "ON" : "OFF";

        public static string FormatStatus(bool enable, int durationMs) =>
            enable
                ? $"VTOPTIONS: ON — bật chuyển cảnh mượt ({durationMs} ms)"
                : $"VTOPTIONS: OFF — tắt chuyển cảnh mượt ({durationMs} ms)";

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }
}
