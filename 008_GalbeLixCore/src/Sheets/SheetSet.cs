using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalbeLix.Core.Sheets
{
    /// <summary>
    /// A named, ORDERED collection of sheet records with a configurable numbering scheme. Pure data.
    /// </summary>
    public sealed class SheetSet
    {
        /// <summary>Default prefix of every auto sheet number.</summary>
        public const string DefaultPrefix = "A";

        /// <summary>Default first auto number.</summary>
        public const int DefaultStartNumber = 1;

        /// <summary>Default zero-pad width.</summary>
        public const int DefaultDigits = 3;

        /// <summary>Display name of the set; empty by default.</summary>
        public string Name { get; set; } = "";

        /// <summary>Numbering prefix — "A" renders "A-001". Empty renders bare digits.</summary>
        public string Prefix { get; set; } = DefaultPrefix;

        /// <summary>First auto number; renumbering starts the sequence here.</summary>
        public int StartNumber { get; set; } = DefaultStartNumber;

        /// <summary>Minimum zero-padded width of the numeric part. Values wider than the width pass
        /// through unpadded.</summary>
        public int Digits { get; set; } = DefaultDigits;

        /// <summary>Records in output (sheet-list) order.</summary>
        public List<SheetRecord> Sheets { get; } = new List<SheetRecord>();

        public int Count => Sheets.Count;

        /// <summary>Record owning <paramref name="layoutName"/>, or null.</summary>
        public SheetRecord Find(string layoutName)
        {
            // The name is trimmed and matched ignoring case. A null name matches a record whose
            // LayoutName is empty.
            return Sheets.Find(s => s.LayoutName.Equals(layoutName?.Trim() ?? "", StringComparison.OrdinalIgnoreCase));
        }

        public int IndexOf(string layoutName)
        {
            return Sheets.FindIndex(s => s.LayoutName.Equals(layoutName?.Trim() ?? "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Append a record for <paramref name="layoutName"/>; returns the EXISTING record when the layout is
        /// already a sheet (idempotent) so callers never need to pre-check.
        /// </summary>
        public SheetRecord Add(string layoutName, string title = null)
        {
            // The name is trimmed before the lookup so " L1" and "L1" cannot become two sheets.
            layoutName = (layoutName ?? "").Trim();
            SheetRecord existing = Find(layoutName);
            if (existing != null)
                return existing;

            var record = new SheetRecord
            {
                LayoutName = layoutName,
                Title = string.IsNullOrWhiteSpace(title) ? layoutName : title.Trim(),
            };
            Sheets.Add(record);
            // Adding renumbers the whole set. Numbers of existing auto sheets stay the same, since
            // the new record goes at the end.
            Renumber();
            return record;
        }

        public bool Remove(string layoutName)
        {
            int i = IndexOf(layoutName);
            if (i < 0) return false;
            Sheets.RemoveAt(i);
            // Auto sheets after the removed one move up a number. Manual sheets keep their typed
            // number.
            Renumber();
            return true;
        }

        /// <summary>Move a record by <paramref name="delta"/> positions. False when the layout is not a sheet,
        /// the move is a no-op or the target position is outside the list.</summary>
        public bool Move(string layoutName, int delta)
        {
            if (delta == 0) return false;
            int from = IndexOf(layoutName);
            if (from < 0) return false;
            // Example: a sheet at index 2 with delta -1 moves to index 1. The sheets in between
            // shift by one.
            int to = from + delta;
            if (to < 0 || to >= Sheets.Count) return false;
            SheetRecord moved = Sheets[from];
            Sheets.RemoveAt(from);
            Sheets.Insert(to, moved);
            Renumber();
            return true;
        }

        public bool MoveTo(string layoutName, int newIndex)
        {
            int from = IndexOf(layoutName);
            if (from < 0) return false;
            // When newIndex equals the current index, delta is 0 and Move returns false.
            return Move(layoutName, newIndex - from);
        }

        /// <summary>
        /// Manually set one sheet's number. The typed number is kept verbatim
        /// (see <see cref="SheetRecord.NumberIsManual"/>); an empty number returns the sheet to
        /// auto-numbering. False when the layout is not a sheet.
        /// </summary>
        public bool SetNumber(string layoutName, string number)
        {
            SheetRecord record = Find(layoutName);
            if (record == null) return false;
            string trimmed = (number ?? "").Trim();
            if (trimmed.Length == 0)
            {
                // The old typed number is not cleared here. Renumber overwrites it because the
                // sheet is auto again.
                record.NumberIsManual = false;
                Renumber();
                return true;
            }
            // No renumber is needed. Positions are unchanged, and a typed number never changes the
            // other sheets' numbers.
            record.Number = trimmed;
            record.NumberIsManual = true;
            return true;
        }

        /// <summary>
        /// Re-stamp every AUTO sheet's <see cref="SheetRecord.Number"/> from
        /// <see cref="StartNumber"/> + list position. Manual sheets keep their typed number but still take up
        /// their position in the sequence. Returns the count of sheets whose number actually changed.
        /// </summary>
        public int Renumber()
        {
            int changed = 0;
            int seq = StartNumber;
            foreach (SheetRecord sheet in Sheets)
            {
                if (!sheet.NumberIsManual)
                {
                    string number = FormatNumber(seq);
                    if (!string.Equals(sheet.Number, number, StringComparison.Ordinal))
                    {
                        sheet.Number = number;
                        changed++;
                    }
                }
                // The counter advances for manual sheets too. Example: [auto, manual "X", auto]
                // gives A-001, X, A-003.
                seq++;
            }
            return changed;
        }

        /// <summary>
        /// Format the auto number for sequence position <paramref name="seq"/> using prefix + digits: e.g.
        /// "A-001" with the defaults. Negative numbers are not padded.
        /// </summary>
        public string FormatNumber(int seq)
        {
            // A Digits value of zero or less still formats, at width 1.
            int width = Math.Max(1, Digits);
            string magnitude = seq.ToString(CultureInfo.InvariantCulture);
            // Wider values pass through, e.g. 1234 gives "A-1234". A negative value stays
            // unpadded, e.g. -5 gives "A--5".
            if (magnitude.Length < width && seq >= 0)
                magnitude = magnitude.PadLeft(width, '0');

            // The prefix is trimmed, so " B " gives "B-001". An empty prefix gives "001" with no
            // dash.
            string prefix = (Prefix ?? "").Trim();
            return prefix.Length == 0 ? magnitude : prefix + "-" + magnitude;
        }

        public SheetSet Copy()
        {
            var copy = new SheetSet
            {
                Name = Name,
                Prefix = Prefix,
                StartNumber = StartNumber,
                Digits = Digits,
            };
            foreach (SheetRecord s in Sheets)
                copy.Sheets.Add(s.Copy());
            return copy;
        }

        public bool SameContent(SheetSet other)
        {
            if (other == null) return false;
            if (!string.Equals(Name, other.Name, StringComparison.Ordinal)) return false;
            if (!string.Equals(Prefix, other.Prefix, StringComparison.Ordinal)) return false;
            if (StartNumber != other.StartNumber || Digits != other.Digits) return false;
            if (Sheets.Count != other.Sheets.Count) return false;
            // Order matters: the same records in a different order do not count as the same
            // content.
            for (int i = 0; i < Sheets.Count; i++)
            {
                if (!Sheets[i].SameContent(other.Sheets[i]))
                    return false;
            }
            return true;
        }
    }
}
