/*
 * Sets the current transparency and, when entities are selected, applies the same change to them
 * as one undo step. Prompt text goes to SetTransparency, which first checks for the BYLAYER or
 * BYBLOCK keywords and routes them to SetKind. Any other text is parsed as a percentage from 0 to
 * 90 and stored in Settings.CurrentTransparency. Keywords are stored in Settings.CeTransparency as
 * -1 or -2, so the two paths write different settings. Both assign helpers snapshot each entity's
 * Transparency and TransparencyMode before changing anything, so that undo can restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>TRANSPARENCY: single setting shared by every drawn object.</summary>
    public sealed class TransparencyCommand : CadCommandBase
    {
        public override string Name => "TRANSPARENCY";

        public override void Start(CommandContext ctx)
        {
            Prompt = "TRANSPARENCY (0–90 %, 0=opaque):";
            EchoCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = text.Trim();
            // Blank input keeps the prompt open without changing anything.
            if (raw.Length == 0)
                return CommandResult.Continue;

            return SetTransparency(raw, ctx);
        }

        public static bool TryParseKind(string input, out TransparencyMode kind)
        {
            var s = input.Trim();
            if (s.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
            {
                kind = TransparencyMode.ByLayer;
                return true;
            }

            if (s.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
            {
                kind = TransparencyMode.ByBlock;
                return true;
            }

            // Legacy only fills the out value; the caller checks the false return and then tries a
            // percentage.
            kind = TransparencyMode.Legacy;
            return false;
        }

        public static CommandResult SetKind(TransparencyMode kind, CommandContext ctx)
        {
            // Any kind other than ByBlock, including Legacy, is stored as -1.
            ctx.Settings.CeTransparency = kind == TransparencyMode.ByBlock ? -2 : -1;

            var targets = ctx.Document.SelectedEntities().ToList();
            // With no selection only the setting changes and no undo entry is pushed.
            if (targets.Count > 0)
                AssignKindToEntities(ctx, targets, kind);

            ctx.Msg("TRANSPARENCY current: " + TransparencyDisplay.FormatCeTransparency(ctx.Settings.CeTransparency));
            return CommandResult.Completed;
        }

        public static CommandResult AssignKindToEntities(CommandContext ctx, IReadOnlyList<Entity> entities,
            TransparencyMode kind)
        {
            // Captured before the loop below, so undo can put back each entity's former
            // transparency and mode.
            var before = entities
                .Select(e => (e, e.Transparency, e.TransparencyMode))
                .ToList();

            foreach (var entity in entities)
            {
                entity.TransparencyMode = kind;
                entity.Transparency = 0;
            }

            ctx.Undo.Push(new LambdaUndo(
                "TRANSPARENCY",
                () =>
                {
                    foreach (var (entity, pct, mode) in before)
                    {
                        entity.Transparency = pct;
                        entity.TransparencyMode = mode;
                    }

                    ctx.Redraw();
                },
                () =>
                {
                    // Redo reapplies the kind to the same entity list captured by this closure.
                    foreach (var entity in entities)
                    {
                        entity.TransparencyMode = kind;
                        entity.Transparency = 0;
                    }

                    ctx.Redraw();
                }));

            ctx.Msg($"TRANSPARENCY: {entities.Count} đối tượng → {(kind == TransparencyMode.ByBlock ? "ByBlock" : "ByLayer")}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static void EchoCurrent(CommandContext ctx)
        {
            ctx.Msg("TRANSPARENCY current: " + FormatPercent(ctx.Settings.CurrentTransparency));
        }

        public static CommandResult SetTransparency(string input, CommandContext ctx)
        {
            if (TryParseKind(input, out var kind))
                return SetKind(kind, ctx);

            if (!TryParsePercent(input, out var val, out var error))
            {
                // Returns Completed even on bad input; nothing is stored in the settings or on
                // entities.
                ctx.Msg(error ?? "TRANSPARENCY: không hợp lệ.");
                return CommandResult.Completed;
            }

            // Stored before touching entities, so the new value becomes current even with an empty
            // selection.
            ctx.Settings.CurrentTransparency = val;

            var targets = ctx.Document.SelectedEntities().ToList();
            if (targets.Count > 0)
                AssignToEntities(ctx, targets, val);

            ctx.Msg("TRANSPARENCY current: " + FormatPercent(val));
            return CommandResult.Completed;
        }

        public static bool TryParsePercent(string input, out int percent, out string? error)
        {
            percent = 0;
            error = null;

            // TrimEnd strips every trailing %, so "45%" and "45%%" both give 45.
            input = input.Trim().TrimEnd('%');
            // Parsed with the current culture's rules; "abc" or "12.5" stops here with the first
            // error message.
            if (!int.TryParse(input, out percent))
            {
                error = "TRANSPARENCY: nhập số nguyên 0–90 (%).";
                return false;
            }

            // Bounds are inclusive: 0 and 90 pass, while 91 gets the range message.
            if (percent is < 0 or > 90)
            {
                error = "TRANSPARENCY: giá trị phải từ 0 đến 90 (%).";
                return false;
            }

            return true;
        }

        public static string FormatPercent(int percent) => $"{percent}%";

        /// <summary>Apply to selection, record undo (whole batch).</summary>
        public static CommandResult AssignToEntities(CommandContext ctx, IReadOnlyList<Entity> entities,
            int transparency)
        {
            var before = entities.Select(e => (e, e.Transparency, e.TransparencyMode)).ToList();

            foreach (var entity in entities)
                EntityTransparency.GanSo(entity, transparency);

            // Undo restores both fields from the snapshot; redo calls GanSo again with the same
            // value for each entity.
            ctx.Undo.Push(new LambdaUndo(
                "TRANSPARENCY",
                () =>
                {
                    foreach (var (entity, pct, mode) in before)
                    {
                        entity.Transparency = pct;
                        entity.TransparencyMode = mode;
                    }

                    ctx.Redraw();
                },
                () =>
                {
                    foreach (var entity in entities)
                        EntityTransparency.GanSo(entity, transparency);

                    ctx.Redraw();
                }));

            ctx.Msg($"TRANSPARENCY: {entities.Count} đối tượng → {FormatPercent(transparency)}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }
    }
}
