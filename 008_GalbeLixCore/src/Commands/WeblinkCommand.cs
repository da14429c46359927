/*
 * Stores a web URL for WEBLINK in ctx.Settings.WeblinkUrl without opening it. Start and
 * ReportCurrent show the stored URL trimmed, or "(trống)" when it is empty. Non-blank input goes
 * through SaveAsCommand.NormalizePath. An empty result keeps the command waiting; otherwise the
 * URL is saved, and Finish sets WeblinkLastRun, prints it and redraws.
 */
using System;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands
{
    /// <summary>Gắn đường dẫn web (WEBLINK).</summary>
    public sealed class WeblinkCommand : CadCommandBase
    {
        public override string Name => "WEBLINK";

        public override void Start(CommandContext ctx)
        {
            var current = ResolveUrl(ctx.Settings);
            Prompt = "WEBLINK url <" + FormatUrlDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
                return OnEnter(ctx);

            return SetWeblinkUrl(t, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("WEBLINK: đã hủy.");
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
            ctx.Settings.WeblinkLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetWeblinkUrl(string rawUrl, CommandContext ctx)
        {
            // Input is normalized by the SaveAsCommand path helper. A result that is null, empty
            // or only spaces is refused, and nothing is stored.
            var normalized = NormalizeUrl(rawUrl);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("WEBLINK: cần URL.");
                return CommandResult.Continue;
            }

            ctx.Settings.WeblinkUrl = normalized;
            return Finish(ctx);
        }

        /// <summary>
        /// Without a URL, this only reports and completes; it never sets WeblinkLastRun.
        /// </summary>
        public static CommandResult RunWeblink(CommandContext ctx) =>
            ReportCurrent(ctx);

        public static CommandResult RunWeblink(string rawUrl, CommandContext ctx) =>
            SetWeblinkUrl(rawUrl, ctx);

        public static string NormalizeUrl(string raw) =>
            SaveAsCommand.NormalizePath(raw ?? "");

        /// <summary>
        /// Read-only view of the setting: null becomes empty and surrounding spaces are dropped, so
        /// " a " shows as "a".
        /// </summary>
        public static string ResolveUrl(DraftingSettings settings) =>
            (settings.WeblinkUrl ?? "").Trim();

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only a null URL is replaced; an empty or space-only stored string is kept as it is.
            settings.WeblinkUrl ??= "";
        }

        public static string FormatUrlDisplay(string url) =>
            string.IsNullOrEmpty(url) ? "(trống)" : url;

        public static string FormatStatus(DraftingSettings settings) =>
            "WEBLINK hiện tại: url=" + FormatUrlDisplay(ResolveUrl(settings))
            + ", lastRun=" + (settings.WeblinkLastRun ? "true" : "false");

        /// <summary>
        /// The recorded message notes that no web page or hyperlink is opened; the command only
        /// stores the URL.
        /// </summary>
        public static string FormatRecorded(DraftingSettings settings) =>
            "WEBLINK = " + FormatUrlDisplay(ResolveUrl(settings)) + " (chưa mở web/hyperlink).";
    }
}
