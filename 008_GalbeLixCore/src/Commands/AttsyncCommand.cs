/*
 * Brings the attribute values stored on each insert of a named block into line with the attribute
 * definitions inside that block's definition. OnText trims the typed name and hands it to
 * SyncBlockByName. That method looks up the definition, gathers its attdefs with CollectAttdefs
 * and the matching inserts in ActiveEntities with FindInserts, then runs SyncInsert on each
 * insert. Before changing anything it snapshots every insert's values so the change can be undone
 * in one step. It pushes that undo entry only when at least one tag was added or removed.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands {
    // Đồng bộ block instance khi sửa AttributeDefs.
    // Use case: chỉnh sửa block definition (xoá/thêm attdef) thì instance
    // vẫn giữ value cũ. ATTSYNC ép mọi instance khớp với def mới.

    public readonly record struct AttsyncInsertResult(int Added, int Removed);

    public sealed class AttsyncCommand : CadCommandBase {
        public override string Name => "ATTSYNC";

        public override void Start(CommandContext ctx) {
            Prompt = "Tên block:";
            ctx.Msg("ATTSYNC — đồng bộ attribute definition từ block def lên các insert");
        }

        public override CommandResult OnText(string text, CommandContext ctx) {
            var name = text.Trim();
            if (string.IsNullOrEmpty(name)) {
                ctx.Msg("ATTSYNC: cần tên block.");
                return CommandResult.Continue;
            }
            return SyncBlockByName(ctx, name);
        }

        // Bare Enter = cancel.
        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

        public static IReadOnlyList<CadAttributeDef> CollectAttdefs(BlockDefinition def) {
            return def.Entities.OfType<CadAttributeDef>().ToList();
        }

        public static IReadOnlyList<CadBlockReference> FindInserts(IEnumerable<Entity> entities, string blockName) {
            // Block names match case-insensitively, so "Door" finds inserts of "DOOR".
            return entities
                .OfType<CadBlockReference>()
                .Where(br => string.Equals(br.BlockName, blockName, System.StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public static AttsyncInsertResult SyncInsert(CadBlockReference insert, IReadOnlyList<CadAttributeDef> attdefs) {
            // Blank tags are ignored and tags compare case-insensitively, so an instance key
            // "tag1" survives a definition tag "TAG1".
            var validTags = new HashSet<string>(
                attdefs.Select(a => a.Tag).Where(t => !string.IsNullOrWhiteSpace(t)),
                System.StringComparer.OrdinalIgnoreCase);
            int added = 0, removed = 0;

            // remove tags that no longer exist in def
            foreach (var key in insert.AttributeValues.Keys.ToList()) {
                if (!validTags.Contains(key)) {
                    insert.AttributeValues.Remove(key);
                    removed++;
                }
            }

            // add tags from def that are not present on instance (with their default)
            foreach (var att in attdefs) {
                if (string.IsNullOrWhiteSpace(att.Tag)) continue;
                // Existing values are kept as they are; only absent tags get the definition's
                // default. With defs A and B and an insert holding {A: 1, C: 2}, C is removed, B
                // gets its default and A stays 1, giving Added 1 and Removed 1.
                if (!insert.AttributeValues.ContainsKey(att.Tag)) {
                    insert.AttributeValues[att.Tag] = att.DefaultValue;
                    added++;
                }
            }
            return new AttsyncInsertResult(added, removed);
        }

        public static CommandResult SyncBlockByName(CommandContext ctx, string blockName) {
            // An unknown name returns Continue, so another name can be typed.
            if (!ctx.Document.Blocks.TryGetValue(blockName, out var def)) {
                ctx.Msg("ATTSYNC: không có block '" + blockName + "'.");
                return CommandResult.Continue;
            }

            var attdefs = CollectAttdefs(def);
            var inserts = FindInserts(ctx.Document.ActiveEntities, blockName);
            var displayName = def.Name;

            if (inserts.Count == 0) {
                ctx.Msg($"ATTSYNC: block {displayName} — 0 inserts, {attdefs.Count} attdef; không có insert trong construct active.");
                return CommandResult.Completed;
            }
            // A definition with no attdefs stops here. Otherwise SyncInsert would strip every
            // value from the inserts.
            if (attdefs.Count == 0) {
                ctx.Msg($"ATTSYNC: block {displayName} — {inserts.Count} inserts, 0 attdef; không có ATTDEF trong block def.");
                return CommandResult.Completed;
            }

            // snapshot before — undo chỉ phục hồi AttributeValues (xoá/thêm/đổi tag)
            var before = inserts.Select(i => (i, values: CloneAttributeValues(i.AttributeValues))).ToList();

            int totalAdded = 0, totalRemoved = 0;
            foreach (var ins in inserts) {
                var res = SyncInsert(ins, attdefs);
                totalAdded += res.Added;
                totalRemoved += res.Removed;
            }

            // When nothing changed, no undo entry is pushed and no redraw is requested.
            if (totalAdded == 0 && totalRemoved == 0) {
                ctx.Msg($"ATTSYNC: block {displayName} — {inserts.Count} inserts, {attdefs.Count} attdef; đã đồng bộ (không đổi).");
                return CommandResult.Completed;
            }

            ctx.Undo.Push(new LambdaUndo("ATTSYNC",
                () => {
                    // Each undo restores a fresh copy of the snapshot, so the saved values stay
                    // intact across later undo and redo cycles.
                    foreach (var (instance, values) in before) instance.AttributeValues = CloneAttributeValues(values);
                    ctx.Redraw();
                },
                () => {
                    // Redo repeats the sync with the same attdefs list that was captured when the
                    // command ran.
                    foreach (var instance in inserts) SyncInsert(instance, attdefs);
                    ctx.Redraw();
                }));

            ctx.Msg($"ATTSYNC: block {displayName} — {inserts.Count} inserts, {attdefs.Count} attdef; +{totalAdded} tag, -{totalRemoved} tag.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        /// <summary>
        /// The copy compares keys case-insensitively, which matches the rule SyncInsert uses for
        /// tags.
        /// </summary>
        public static Dictionary<string, string> CloneAttributeValues(IReadOnlyDictionary<string, string> source) {
            return new Dictionary<string, string>(source, System.StringComparer.OrdinalIgnoreCase);
        }
    }
}
