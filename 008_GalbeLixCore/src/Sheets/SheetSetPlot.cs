using System;
using System.Linq;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Sheets
{
    /// <summary>Outcome of a whole-set print. Never thrown: a missing writer or an unwritable file is a
    /// first-class result.</summary>
    public readonly record struct SheetSetPlotResult(int Pages, string Error)
    {
        /// <summary>
        /// A null Error means success, even when the writer reports 0 pages.
        /// </summary>
        public bool Ok => Error == null;
    }

    /// <summary>
    /// Whole-set PDF print without a host: commits the current layout, then hands the document to an
    /// installed writer. The writer is pluggable so Core stays dependency-free and this path is
    /// headless-testable.
    /// </summary>
    public static class SheetSetPlot
    {
        /// <summary>
        /// The writer is one static slot for the whole process. Install replaces any earlier
        /// writer.
        /// </summary>
        private static Func<ProjectDocument, string, int> _writer;

        /// <summary>Install the whole-set PDF writer: document → path → pages written.</summary>
        public static void Install(Func<ProjectDocument, string, int> writer)
        {
            _writer = writer;
        }

        public static bool IsInstalled => _writer != null;

        /// <summary>Remove the installed writer. Test isolation.</summary>
        public static void Uninstall()
        {
            _writer = null;
        }

        /// <summary>
        /// Print every named layout in the drawing's own layout order — available even without a sheet set.
        /// </summary>
        public static SheetSetPlotResult PrintAll(ProjectDocument doc, string pdfPath)
        {
            if (string.IsNullOrWhiteSpace(pdfPath))
                return new SheetSetPlotResult(0, "Cần đường dẫn tệp PDF để in.");
            if (_writer == null)
                return new SheetSetPlotResult(0, "Chưa nối bộ ghi PDF — không in được.");

            // The current layout is committed first so the writer sees its latest edits.
            NamedLayoutLibrary.CommitCurrent(doc);
            try
            {
                return new SheetSetPlotResult(_writer(doc, pdfPath), null);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                return new SheetSetPlotResult(0, $"Không ghi được '{pdfPath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Print the SHEET LIST: the document's layouts are first reordered to the set's order, then the
        /// layouts the set does not mention are taken out for the duration of the write and put back
        /// afterwards.
        /// </summary>
        public static SheetSetPlotResult PrintSet(ProjectDocument doc, SheetSet set, string pdfPath)
        {
            if (string.IsNullOrWhiteSpace(pdfPath))
                return new SheetSetPlotResult(0, "Cần đường dẫn tệp PDF để in cả tập.");
            if (_writer == null)
                return new SheetSetPlotResult(0, "Chưa nối bộ ghi PDF — không in được cả tập.");
            // At least one sheet must match a layout in the drawing; otherwise nothing would
            // print.
            if (set.Sheets.Count(s => doc.NamedLayouts.ContainsKey(s.LayoutName)) == 0)
                return new SheetSetPlotResult(0, "Bộ hồ sơ chưa có tờ nào ứng với bố cục trong bản vẽ.");

            NamedLayoutLibrary.CommitCurrent(doc);

            // The document's layouts take the sheet set's order; this reorder stays after the print.
            SheetSetLayouts.ApplyOrderToDocument(doc, set);

            // This snapshot is taken after the reorder, so the restore puts layouts back in set
            // order, not in the order from before the call.
            var previous = doc.NamedLayouts.ToList();
            // Matching goes through SheetSet.IndexOf, so it trims and ignores case.
            var leftover = previous.Where(kv => set.IndexOf(kv.Key) < 0).ToList();
            foreach (var kv in leftover)
                doc.NamedLayouts.Remove(kv.Key);

            try
            {
                return new SheetSetPlotResult(_writer(doc, pdfPath), null);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                return new SheetSetPlotResult(0, $"Không ghi được tệp PDF: {ex.Message}");
            }
            finally
            {
                // The restore runs after success, a caught error or an escaping exception alike.
                // It is skipped when nothing was taken out.
                if (leftover.Count > 0)
                {
                    doc.NamedLayouts.Clear();
                    foreach (var kv in previous)
                        doc.NamedLayouts[kv.Key] = kv.Value;
                }
            }
        }
    }
}
