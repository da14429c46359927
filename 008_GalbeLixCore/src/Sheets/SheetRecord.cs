using System;

namespace GalbeLix.Core.Sheets
{
    /// <summary>
    /// One sheet-set record: the named layout a sheet stands for plus its register stamp fields.
    /// </summary>
    public sealed class SheetRecord
    {
        /// <summary>Name of the named layout this sheet stands for.</summary>
        public string LayoutName { get; set; } = "";

        /// <summary>Stamped sheet number, e.g. "A-001". Free text; auto numbers come from
        /// <see cref="SheetSet.FormatNumber"/>.</summary>
        public string Number { get; set; } = "";

        /// <summary>True once the user TYPED this sheet's number. Renumbering then skips the
        /// record: the typed number is kept verbatim while the rest keep counting. Cleared by setting an
        /// empty number, which auto-numbers this one again.</summary>
        public bool NumberIsManual { get; set; }

        /// <summary>Sheet title, e.g. "Tầng 1".</summary>
        public string Title { get; set; } = "";

        /// <summary>Drawing scale, e.g. "1:100" — free text.</summary>
        public string Scale { get; set; } = "";

        /// <summary>Person who drew the sheet (free text).</summary>
        public string DrawnBy { get; set; } = "";

        /// <summary>Person who checked the sheet (free text).</summary>
        public string CheckedBy { get; set; } = "";

        /// <summary>Drawing date, or null; rendered dd/MM/yyyy for the index table.</summary>
        public DateOnly? Date { get; set; }

        /// <summary>
        /// Every field is a string or a nullable DateOnly, so the copy can be edited without
        /// affecting the original.
        /// </summary>
        public SheetRecord Copy() => new SheetRecord
        {
            LayoutName = LayoutName,
            Number = Number,
            NumberIsManual = NumberIsManual,
            Title = Title,
            Scale = Scale,
            DrawnBy = DrawnBy,
            CheckedBy = CheckedBy,
            Date = Date,
        };

        /// <summary>
        /// The comparison is ordinal and case-sensitive. Layout names differing only in case count
        /// as different content here, even though SheetSet.Find treats them as the same layout.
        /// </summary>
        public bool SameContent(SheetRecord other)
        {
            return other != null
                && string.Equals(LayoutName, other.LayoutName, StringComparison.Ordinal)
                && string.Equals(Number, other.Number, StringComparison.Ordinal)
                && NumberIsManual == other.NumberIsManual
                && string.Equals(Title, other.Title, StringComparison.Ordinal)
                && string.Equals(Scale, other.Scale, StringComparison.Ordinal)
                && string.Equals(DrawnBy, other.DrawnBy, StringComparison.Ordinal)
                && string.Equals(CheckedBy, other.CheckedBy, StringComparison.Ordinal)
                && Date == other.Date;
        }
    }
}
