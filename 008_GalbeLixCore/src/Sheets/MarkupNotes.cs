using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Sheets
{
    /// <summary>
    /// Ghi chú duyệt bản vẽ: đọc/ghi ghi chú duyệt trong bản vẽ.
    ///
    /// Each note is stored as an ordinary <see cref="CadText"/> on the layer {@link LayerName}:
    ///
    /// - nội dung ghi chú <c>Text</c>  ← <c>CadText.Content</c>
    /// - vị trí <c>Point</c>           ← <c>CadText.Position</c>
    /// - các trường phụ                ← <c>CadText.Properties</c>, đánh dấu [<see cref="KeyMarker"/>]="1"
    ///
    /// Only texts carrying the <see cref="KeyMarker"/> field count as notes, so a user's own text on the same
    /// layer is never listed, re-statused or erased by index.
    /// </summary>
    public static class MarkupNotes
    {
        /// <summary>The reserved markup layer. It is created unplottable.</summary>
        public const string LayerName = "GHICHU-DUYET";

        /// <summary>AutoCAD colour index of the markup layer.</summary>
        public const int LayerColorIndex = 6;

        /// <summary>Default note height in millimetres, used when the caller passes no positive height.</summary>
        public const double DefaultTextHeightMm = 200.0;

        /// <summary>Property that marks a text as a markup note; its value is "1".</summary>
        public const string KeyMarker = "GhiChuDuyet";

        /// <summary>Property: the noter's name, free text.</summary>
        public const string KeyAuthor = "GhiChuDuyet.Nguoi";

        /// <summary>Property: the date, <c>yyyy-MM-dd</c>, empty when none.</summary>
        public const string KeyDate = "GhiChuDuyet.Ngay";

        /// <summary>Property: the status as its enum name, the persisted form behind <see cref="MarkupStatus"/>.</summary>
        public const string KeyStatus = "GhiChuDuyet.TrangThai";

        /// <summary>Return the markup layer, creating it if the document does not have it. A new layer is added
        /// with colour <see cref="LayerColorIndex"/> and unplottable.</summary>
        public static Layer EnsureLayer(ProjectDocument doc)
        {
            // The lookup ignores case, so a layer named in other casing is reused as the markup
            // layer rather than added a second time.
            var existing = FindLayer(doc);
            if (existing != null)
                return existing;

            // Only a newly created layer gets these settings. An existing layer keeps whatever
            // colour and plot state the user gave it.
            var layer = new Layer { Name = LayerName, ColorIndex = LayerColorIndex, IsPlottable = false };
            doc.Layers.Add(layer);
            return layer;
        }

        /// <summary>The markup layer, or null when this drawing has none.</summary>
        public static Layer FindLayer(ProjectDocument doc)
        {
            return doc.Layers.FirstOrDefault(
                l => l.Name.Equals(LayerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Make the markup layer plottable or not. Returns false and changes nothing when the drawing
        /// has no markup layer yet.</summary>
        public static bool SetPlottable(ProjectDocument doc, bool plottable)
        {
            Layer layer = FindLayer(doc);
            if (layer == null)
                return false;
            layer.IsPlottable = plottable;
            return true;
        }

        /// <summary>True when the markup layer exists and is plottable — when notes will appear on paper.</summary>
        public static bool IsPlottable(ProjectDocument doc)
        {
            // A missing layer makes the null-conditional yield null, and null == true is false, so
            // "no layer" reads as not plottable.
            return FindLayer(doc)?.IsPlottable == true;
        }

        /// <summary>True when <paramref name="ent"/> is a markup note: a text with the
        /// <see cref="KeyMarker"/> field set to "1".</summary>
        public static bool IsNote(Entity ent)
        {
            // The marker must be exactly "1". Any other value, or a marker on a non-text entity,
            // leaves the entity out of every note operation.
            return ent is CadText && ent.Properties.TryGetValue(KeyMarker, out string v) && v == "1";
        }

        /// <summary>Build a <see cref="CadText"/> carrying <paramref name="note"/>, WITHOUT adding it to the
        /// document. Null when the note is null or its text is blank. The text is trimmed, placed at the note's
        /// position on the markup layer, and <see cref="MarkupNote.Id"/> is set to the new entity's id.</summary>
        public static CadText Build(ProjectDocument doc, MarkupNote note, double textHeightMm = DefaultTextHeightMm)
        {
            // A null or blank note never creates the markup layer, because this check comes before
            // EnsureLayer.
            if (note == null || string.IsNullOrWhiteSpace(note.Text))
                return null;

            // This adds the layer to the document as a side effect, even when the built text is
            // never added.
            Layer layer = EnsureLayer(doc);
            var text = new CadText
            {
                Position = note.Position,
                Content = note.Text.Trim(),
                Height = textHeightMm > 0 ? textHeightMm : DefaultTextHeightMm,
                LayerId = layer.Id,
            };
            WriteFields(text, note);
            // This writes back into the caller's note object, so the caller can find the entity
            // later by that id.
            note.Id = text.Id;
            return text;
        }

        /// <summary>Add a built note to the document and return the <see cref="CadText"/>, or null when
        /// the note is empty. <see cref="MarkupNote.Id"/> ends up equal to the created entity's.</summary>
        public static CadText Add(ProjectDocument doc, MarkupNote note, double textHeightMm = DefaultTextHeightMm)
        {
            CadText text = Build(doc, note, textHeightMm);
            if (text == null)
                return null;
            doc.AddEntity(text);
            return text;
        }

        /// <summary>Every note in the drawing, in the order <see cref="DocumentBlocks.AllEntities"/> yields
        /// them. A missing or unreadable status reads back as <see cref="MarkupStatus.Moi"/>.</summary>
        public static List<MarkupNote> All(ProjectDocument doc)
        {
            // Each call rescans every entity in the document. Find, Describe and LocateByIndex all
            // pay for a full scan.
            return DocumentBlocks.AllEntities(doc)
                .Where(IsNote)
                .Cast<CadText>()
                .Select(Read)
                .ToList();
        }

        /// <summary>The note <paramref name="id"/>, or null when it is not one of this drawing's notes.</summary>
        public static MarkupNote Find(ProjectDocument doc, Guid id)
        {
            return All(doc).FirstOrDefault(n => n.Id == id);
        }

        /// <summary>The CadText <paramref name="id"/> refers to, or null when it is not a note.</summary>
        public static CadText TextOf(ProjectDocument doc, Guid id)
        {
            return FindEntity(doc, id);
        }

        /// <summary>Where note <paramref name="id"/> is. Null when it is not one of this drawing's notes.</summary>
        public static Vec2? Locate(ProjectDocument doc, Guid id)
        {
            return FindEntity(doc, id)?.Position;
        }

        /// <summary>Where the note at list position <paramref name="index"/> (0-based) is, or null when the index
        /// is out of range.</summary>
        public static Vec2? LocateByIndex(ProjectDocument doc, int index)
        {
            // The index counts notes in All order, so 0 here is the line that DescribeLine numbers
            // "1.".
            List<MarkupNote> all = All(doc);
            if (index < 0 || index >= all.Count)
                return null;
            return all[index].Position;
        }

        /// <summary>Set a note's status without touching anything else. False when the entity
        /// is not a note.</summary>
        public static bool SetStatus(ProjectDocument doc, Guid id, MarkupStatus status)
        {
            CadText ent = FindEntity(doc, id);
            if (ent == null)
                return false;
            // Only the status key is rewritten. The text, position, author and date stay
            // untouched.
            ent.Properties[KeyStatus] = status.ToString();
            return true;
        }

        /// <summary>Erase a note through <see cref="ProjectDocument.RemoveEntitiesIn"/> from the construct that
        /// holds it. False when the note is absent or no construct holds it.</summary>
        public static bool Remove(ProjectDocument doc, Guid id)
        {
            CadText ent = FindEntity(doc, id);
            if (ent == null)
                return false;

            // The owner is matched by reference. A note that no construct lists cannot be erased
            // here, even though FindEntity found it.
            Construct owner = doc.Constructs.FirstOrDefault(c => c.Entities.Contains(ent));
            if (owner == null)
                return false;

            doc.RemoveEntitiesIn(owner, new[] { ent }, true);
            return true;
        }

        /// <summary>One line per note, numbered from one:
        /// "1. [status] text — noter, date @(x,y)". A missing noter or date shows as "?".</summary>
        public static string DescribeLine(int index, MarkupNote note)
        {
            string author = string.IsNullOrWhiteSpace(note.Author) ? "?" : note.Author;
            // A null date shows "?". The invariant culture keeps the '/' separators whatever the
            // current culture is.
            string date = note.Date?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "?";
            // The index is 0-based, so index 0 prints "1.". The text prints untrimmed as read. The
            // coordinates go through the current culture, and "0.###" keeps up to three decimals,
            // e.g. 1234.5678 becomes "1234.568".
            return $"{index + 1}. [{MarkupNote.StatusLabel(note.Status)}] {note.Text} — {author}, {date} " +
                   $"@({note.Position.X:0.###},{note.Position.Y:0.###})";
        }

        /// <summary>All notes as <see cref="DescribeLine"/> lines, in <see cref="All"/> order.</summary>
        public static List<string> Describe(ProjectDocument doc)
        {
            return All(doc).Select((n, i) => DescribeLine(i, n)).ToList();
        }

        /// <summary>How many notes are in this status.</summary>
        public static int CountByStatus(ProjectDocument doc, MarkupStatus status)
        {
            return All(doc).Count(n => n.Status == status);
        }

        /// <summary>
        /// The id alone is not enough. The entity must also pass IsNote, so an unmarked text with a
        /// matching id returns null.
        /// </summary>
        private static CadText FindEntity(ProjectDocument doc, Guid id)
        {
            return DocumentBlocks.AllEntities(doc)
                .Where(IsNote)
                .Cast<CadText>()
                .FirstOrDefault(t => t.Id == id);
        }

        private static void WriteFields(CadText text, MarkupNote note)
        {
            text.Properties[KeyMarker] = "1";
            text.Properties[KeyAuthor] = note.Author ?? "";
            // The invariant culture keeps the stored date culture-independent. The empty string
            // stands for "no date".
            text.Properties[KeyDate] = note.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            // The status is stored by enum name, not by number, so reordering the enum members
            // does not change how stored notes read back.
            text.Properties[KeyStatus] = note.Status.ToString();
        }

        private static MarkupNote Read(CadText text)
        {
            // A missing author or content reads as an empty string, never as null.
            return new MarkupNote
            {
                Id = text.Id,
                Position = text.Position,
                Text = text.Content ?? "",
                Author = text.Properties.TryGetValue(KeyAuthor, out string a) ? a : "",
                Date = SheetRecordDto.ParseDate(
                    text.Properties.TryGetValue(KeyDate, out string d) ? d : null),
                Status = ReadStatus(text),
            };
        }

        /// <summary>Missing or malformed statuses read as <see cref="MarkupStatus.Moi"/> — never a read failure.</summary>
        private static MarkupStatus ReadStatus(CadText text)
        {
            // The parse ignores case. It also accepts a numeric string, even one that names no
            // member.
            return text.Properties.TryGetValue(KeyStatus, out string s)
                   && Enum.TryParse(s, ignoreCase: true, out MarkupStatus status)
                ? status
                : MarkupStatus.Moi;
        }
    }
}
