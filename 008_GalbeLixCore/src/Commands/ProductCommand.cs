/*
 * Handles the PRODUCT command, which keeps a product name string in DraftingSettings. Typed text
 * is trimmed and passed by SetProductPath through SaveAsCommand.NormalizePath. It is stored only
 * if the normalized result is not blank, and Finish then marks the last run, prints the value and
 * requests a redraw. Enter, an empty line and the one-argument RunProduct only report the current
 * state. ResolvePath supplies the default for a null or blank stored name when reading, while
 * EnsureDefaults only fills in a null.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// PRODUCT - stores <see cref="DraftingSettings.ProductPath"/> (default "ZalleTia").
    /// </summary>
    public sealed class ProductCommand : CadCommandBase
    {
        public const string DefaultPath = "ZalleTia";

        public override string Name => "PRODUCT";

        public override void Start(CommandContext ctx)
        {
            string current = ResolvePath(ctx.Settings);
            Prompt = $"PRODUCT product name <{FormatPathDisplay(current)}>:";
            ctx.Msg(FormatStatus(ctx.Settings));
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string trimmed = (text ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return OnEnter(ctx);
            }

            return SetProductPath(trimmed, ctx);
        }

        public override void OnCancel(CommandContext ctx)
        {
            ctx.Msg("PRODUCT: đã hủy.");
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
            ctx.Settings.ProductLastRun = true;
            ctx.Msg(FormatRecorded(ctx.Settings));
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult SetProductPath(string rawPath, CommandContext ctx)
        {
            string normalized = NormalizePath(rawPath);
            // A name that normalizes to nothing is rejected and the stored name is left unchanged.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                ctx.Msg("PRODUCT: cần tên sản phẩm.");
                return CommandResult.Continue;
            }

            ctx.Settings.ProductPath = normalized;
            return Finish(ctx);
        }

        public static CommandResult RunProduct(CommandContext ctx)
        {
            return ReportCurrent(ctx);
        }

        public static CommandResult RunProduct(string rawPath, CommandContext ctx)
        {
            return SetProductPath(rawPath, ctx);
        }

        public static string NormalizePath(string raw)
        {
            // Null becomes an empty string before the shared normalizer sees it.
            return SaveAsCommand.NormalizePath(raw ?? "");
        }

        public static string ResolvePath(DraftingSettings settings)
        {
            // A whitespace-only stored name trims to empty and falls through, so "  " reads as the
            // default name.
            string raw = (settings.ProductPath ?? DefaultPath).Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            return DefaultPath;
        }

        public static void EnsureDefaults(DraftingSettings settings)
        {
            // Only null is replaced; an empty stored string stays stored and is covered by
            // ResolvePath instead.
            settings.ProductPath ??= DefaultPath;
        }

        public static string FormatPathDisplay(string path)
        {
            // ResolvePath never returns an empty string in this class, so the placeholder appears
            // only when this is called with some other empty value.
            return string.IsNullOrEmpty(path) ? "(trống)" : path;
        }

        public static string FormatStatus(DraftingSettings settings)
        {
            return $"PRODUCT hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.ProductLastRun ? "true" : "false")}";
        }

        public static string FormatRecorded(DraftingSettings settings)
        {
            return $"PRODUCT = {FormatPathDisplay(ResolvePath(settings))}.";
        }
    }
}
