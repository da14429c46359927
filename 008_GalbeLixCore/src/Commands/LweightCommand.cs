/*
 * Implements LWEIGHT, which parses a non-negative lineweight in the current display unit and
 * converts it to millimetres. The result becomes DraftingSettings.CurrentLineweight for new
 * entities. If any entities are selected, AssignToEntities also writes it to each of them as one
 * undoable step. ApplyCurrentLineweight is the hook that copies the current value onto a single
 * entity. Parsing goes through NumberInput, and unit labels and conversions through
 * LineweightDisplay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// <c>LWEIGHT</c>: set CurrentLineweight (mm) for new entities. <c>0</c> means DEFAULT.
    /// With a selection, also assigns to selected entities.
    /// </summary>
    public sealed class LweightCommand : CadCommandBase
    {
        public override string Name => "LWEIGHT";

        public override void Start(CommandContext ctx)
        {
            string unit = LineweightDisplay.UnitLabel(ctx.Settings.LwunitsCount);
            Prompt = "LWEIGHT (" + unit + " > 0, hoặc 0=DEFAULT):";
            EchoCurrent(ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var raw = text.Trim();
            if (string.IsNullOrEmpty(raw))
                return CommandResult.Continue;
            return SetLineweight(raw, ctx);
        }

        public static void EchoCurrent(CommandContext ctx)
        {
            ctx.Msg("LWEIGHT current: " + LineweightDisplay.FormatCurrent(
                ctx.Settings.CurrentLineweight, ctx.Settings.LwDefault, ctx.Settings.LwunitsCount));
        }

        /// <summary>
        /// Shared by OnText and any caller holding raw text; input that is not a number, or is
        /// negative, returns Continue with a hint and changes nothing.
        /// </summary>
        public static CommandResult SetLineweight(string input, CommandContext ctx)
        {
            string unit = LineweightDisplay.UnitLabel(ctx.Settings.LwunitsCount);
            if (!TryParseMm(input, out var lw))
            {
                ctx.Msg("LWEIGHT: nhập độ dày nét (" + unit + " ≥ 0, 0 = DEFAULT).");
                return CommandResult.Continue;
            }

            if (lw < 0)
            {
                ctx.Msg("LWEIGHT: độ dày nét phải ≥ 0 (0 = DEFAULT).");
                return CommandResult.Continue;
            }

            double lineweightMm = LineweightDisplay.FromDisplayUnits(lw, ctx.Settings.LwunitsCount);
            // This setting change is not part of the undo entry; only the per-entity assignment
            // below is pushed to undo.
            ctx.Settings.CurrentLineweight = lineweightMm;

            // The selection is copied to a list so that the count check and the later undo and
            // redo closures work on a fixed set of entities.
            var selected = ctx.Document.SelectedEntities().ToList();
            if (selected.Count > 0)
                AssignToEntities(ctx, selected, lineweightMm);
            ctx.Msg("LWEIGHT current: " + LineweightDisplay.FormatCurrent(
                lineweightMm, ctx.Settings.LwDefault, ctx.Settings.LwunitsCount));

            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// Copies CurrentLineweight unchanged, without the LamTronVeBacChuanMm step that
        /// AssignToEntities applies.
        /// </summary>
        public static void ApplyCurrentLineweight(Entity entity, CommandContext ctx)
        {
            entity.LineweightMm = ctx.Settings.CurrentLineweight;
        }

        public static CommandResult AssignToEntities(
            CommandContext ctx,
            IReadOnlyList<Entity> entities,
            double lineweightMm)
        {
            // Entities and the message receive the result of LamTronVeBacChuanMm, which can differ
            // from the CurrentLineweight that SetLineweight just stored.
            lineweightMm = LineweightDisplay.LamTronVeBacChuanMm(lineweightMm);
            // Each entity is paired with its own previous value, so undo restores mixed
            // lineweights individually rather than setting one common value.
            var before = entities.Select(e => (e, e.LineweightMm)).ToList();
            foreach (var e in entities)
                e.LineweightMm = lineweightMm;

            ctx.Undo.Push(new LambdaUndo("LWEIGHT",
                undo: () =>
                {
                    foreach (var (e, old) in before)
                        e.LineweightMm = old;
                    ctx.Redraw();
                },
                redo: () =>
                {
                    // Redo reapplies the same adjusted value to the same list reference captured
                    // at assignment time.
                    foreach (var e in entities)
                        e.LineweightMm = lineweightMm;
                    ctx.Redraw();
                }));

            // The count is the number of entities passed in, for example "3 đối tượng" when three
            // were selected.
            ctx.Msg($"LWEIGHT: {entities.Count} đối tượng → " + LineweightDisplay.FormatCurrent(
                lineweightMm, ctx.Settings.LwDefault, ctx.Settings.LwunitsCount) + ".");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>Parse lineweight in display units (mm/inch); returns value in display units.</summary>
        private static bool TryParseMm(string input, out double lw)
        {
            return NumberInput.TryParse(input, out lw);
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
    }
}
