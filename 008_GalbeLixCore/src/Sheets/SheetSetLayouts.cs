using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Sheets
{
    /// <summary>
    /// The bridge from the sheet set to the NAMED LAYOUTS it stands for: listing the drawing's paper layouts,
    /// syncing the set with them, and writing the set's order back to the document's layouts.
    /// </summary>
    public static class SheetSetLayouts
    {
        /// <summary>
        /// The names of the document's named layouts in their current order, skipping the model layout.
        /// </summary>
        public static List<string> LayoutNames(ProjectDocument doc)
        {
            return doc.NamedLayouts.Keys
                .Where(k => !NamedLayoutLibrary.IsModelLayout(k))
                .ToList();
        }

        /// <summary>
        /// Make the set contain exactly the drawing's sheet layouts: layouts added to the document become
        /// records at the end of the order; records whose layout is gone are removed. Existing records keep
        /// every user-entered field. Returns the number of records added or removed.
        /// </summary>
        public static int SyncFromDocument(ProjectDocument doc, SheetSet set)
        {
            List<string> names = LayoutNames(doc);
            var live = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

            int changed = 0;
            // Removing back to front keeps the indices of records not yet visited valid.
            for (int i = set.Sheets.Count - 1; i >= 0; i--)
            {
                // The set ignores case here, so a record whose name differs only in case from a
                // live layout is kept.
                if (!live.Contains(set.Sheets[i].LayoutName))
                {
                    set.Sheets.RemoveAt(i);
                    changed++;
                }
            }
            foreach (string name in names)
            {
                // IndexOf is checked first so changed counts only real additions. Add alone would
                // return the existing record.
                if (set.IndexOf(name) < 0)
                {
                    set.Add(name);
                    changed++;
                }
            }
            // Direct RemoveAt calls do not renumber, so the final pass closes the gaps they leave.
            if (changed > 0)
                set.Renumber();
            return changed;
        }

        /// <summary>
        /// Reorder the document's named layouts to match the set. Any layout the set does not mention keeps
        /// its relative position after the mentioned ones; a set may mention layouts the drawing no longer
        /// has (skipped). One-way (set → drawing). Returns true when the order actually changed.
        /// </summary>
        public static bool ApplyOrderToDocument(ProjectDocument doc, SheetSet set)
        {
            List<string> previous = doc.NamedLayouts.Keys.ToList();
            var ordered = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (SheetRecord record in set.Sheets)
            {
                // The seen set drops a layout that the set lists twice, and the ContainsKey check
                // skips layouts the drawing no longer has.
                if (doc.NamedLayouts.ContainsKey(record.LayoutName)
                    && seen.Add(record.LayoutName))
                    ordered.Add(record.LayoutName);
            }
            // Layouts the set does not mention follow, keeping their previous relative order.
            foreach (string name in previous)
            {
                if (seen.Add(name))
                    ordered.Add(name);
            }

            // The rewrite happens only when the new order has exactly as many names as before, so
            // the rebuild can neither drop nor duplicate a layout.
            if (ordered.Count != previous.Count)
                return false;
            if (ordered.SequenceEqual(previous, StringComparer.OrdinalIgnoreCase))
                return false;

            // The viewport lists are read back by name, not by position.
            Dictionary<string, List<PaperViewportStub>> viewportsByName = previous.ToDictionary(k => k, k => doc.NamedLayouts[k], StringComparer.OrdinalIgnoreCase);
            // Clear-and-reinsert is how the order changes. The viewport lists were captured first
            // because Clear drops them.
            doc.NamedLayouts.Clear();
            foreach (string name in ordered)
                doc.NamedLayouts[name] = viewportsByName[name];
            return true;
        }

        /// <summary>
        /// Reorder the set and then the drawing's own layouts with it. Returns false (and changes nothing)
        /// when the layout is not a sheet or the move would leave the list.
        /// </summary>
        public static bool Move(ProjectDocument doc, SheetSet set, string layoutName, int delta)
        {
            if (!set.Move(layoutName, delta))
                return false;
            // The result is ignored. This returns true after any set move, even one that leaves
            // the drawing's order as it was.
            ApplyOrderToDocument(doc, set);
            return true;
        }
    }
}
