/*
 * Shows or sets the hatch pattern name, kept as a string in DraftingSettings.HpnamePath with
 * ANSI31 as the default. Typed text passes through NormalizePath, which delegates to
 * SaveAsCommand.NormalizePath, and a non-blank result is stored before Finish. Reads go through
 * ResolvePath, which maps null, empty or blank values to the default. EnsureDefaults fills in only
 * a null value.
 */
using GalbeLix.Core;
using System;

namespace GalbeLix.Core.Commands
{
    /// <summary>HPNAME — hatch pattern name (default ANSI31).</summary>
    public sealed class HpnameCommand : CadCommandBase
    {
        public const string DefaultPath = "ANSI31";

        public override string Name => "HPNAME";

        public override void Start(CommandContext ctx)
        {
            string current = ResolvePath(ctx.Settings);
            Prompt = "HPNAME pattern name <" + FormatPathDisplay(current) + ">:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

        public override CommandResult OnText(string? text, CommandContext ctx)
        {
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(t))
            {
                return OnEnter(ctx);
            }

            return SetHpnamePath(t, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("HPNAME: đã hủy.");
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
            ctx.Settings.HpnameLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetHpnamePath(string rawPath, CommandContext ctx)
        {
            var normalized = NormalizePath(rawPath);
            // SaveAsCommand defines what NormalizePath returns for a given name. A blank result is
            // rejected with a message and Continue, leaving the setting unchanged.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("HPNAME: cần tên pattern hatch.");
                return CommandResult.Continue;
            }

            ctx.Settings.HpnamePath = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunHpname(CommandContext ctx)
        {
            // Unlike the numeric commands, the no-argument overload only reports; it neither
            // stores a value nor sets HpnameLastRun.
            return ReportCurrent(ctx);
        }

        public static CommandResult RunHpname(string rawPath, CommandContext ctx)
        {
            return SetHpnamePath(rawPath, ctx);
        }

        public static string NormalizePath(string raw)
        {
            // Null is passed on as an empty string, so the delegated normalizer never receives
            // null from here.
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        public static string ResolvePath(Drafting.DraftingSettings settings)
        {
            // Null becomes the default before trimming. A value of "  " trims to empty and also
            // resolves to ANSI31, so the result is never empty.
            string p = (settings.HpnamePath ?? DefaultPath).Trim();
            return string.IsNullOrEmpty(p) ? DefaultPath : p;
        }

        public static void EnsureDefaults(Drafting.DraftingSettings settings)
        {
            // Only null is replaced. A stored empty or blank name stays stored, though ResolvePath
            // still reports ANSI31 for it.
            settings.HpnamePath ??= DefaultPath;
        }

        public static string FormatPathDisplay(string? path)
        {
            // The placeholder text appears only for callers that pass null or empty, and
            // ResolvePath never yields either.
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        public static string FormatStatus(Drafting.DraftingSettings settings)
        {
            string p = ResolvePath(settings);
            return $"HPNAME hiện tại: path={FormatPathDisplay(p)}, lastRun={(settings.HpnameLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(Drafting.DraftingSettings settings)
        {
            string p = ResolvePath(settings);
            return $"HPNAME = {FormatPathDisplay(p)} (có nơi khác đọc).";
        }
    }
}
