/*
 * Maps each dimension arrowhead kind to a display name and a block name through one fixed table,
 * and parses user text back into a kind. Ten and TenKhoi look up rows by kind. TryDoc accepts a
 * blank, a one-based row number, or any of a row's names compared after Gon normalisation.
 * TuDimldrblk wraps TryDoc with ClosedFilled as the fallback.
 */
namespace GalbeLix.Core.Document
{
    public static class KieuDauMutDuongDan
    {
        /// <summary>
        /// One table row; TenKhoi is empty only for ClosedFilled.
        /// </summary>
        public readonly record struct Muc(DimArrowheadKind Kieu, string Ten, string TenKhoi);

        /// <summary>
        /// Order matters because TryDoc reads a number as a one-based row, so "1" is ClosedFilled
        /// and "20" is None, and inserting a row renumbers every later one.
        /// </summary>
        public static readonly IReadOnlyList<Muc> TatCa = Array.AsReadOnly(new Muc[]
        {
            new Muc(DimArrowheadKind.ClosedFilled, "Closed filled", ""),
            new Muc(DimArrowheadKind.ClosedBlank, "Closed blank", "_CLOSEDBLANK"),
            new Muc(DimArrowheadKind.Closed, "Closed", "_CLOSED"),
            new Muc(DimArrowheadKind.Dot, "Dot", "_DOT"),
            new Muc(DimArrowheadKind.ArchitecturalTick, "Architectural tick", "_ARCHTICK"),
            new Muc(DimArrowheadKind.Oblique, "Oblique", "_OBLIQUE"),
            new Muc(DimArrowheadKind.Open, "Open", "_OPEN"),
            new Muc(DimArrowheadKind.OriginIndicator, "Origin indicator", "_ORIGIN"),
            new Muc(DimArrowheadKind.OriginIndicator2, "Origin indicator 2", "_ORIGIN2"),
            new Muc(DimArrowheadKind.RightAngle, "Right angle", "_OPEN90"),
            new Muc(DimArrowheadKind.Open30, "Open 30", "_OPEN30"),
            new Muc(DimArrowheadKind.DotSmall, "Dot small", "_DOTSMALL"),
            new Muc(DimArrowheadKind.DotBlank, "Dot blank", "_DOTBLANK"),
            new Muc(DimArrowheadKind.DotSmallBlank, "Dot small blank", "_SMALL"),
            new Muc(DimArrowheadKind.BoxBlank, "Box", "_BOXBLANK"),
            new Muc(DimArrowheadKind.BoxFilled, "Box filled", "_BOXFILLED"),
            new Muc(DimArrowheadKind.DatumTriangle, "Datum triangle", "_DATUMBLANK"),
            new Muc(DimArrowheadKind.DatumTriangleFilled, "Datum triangle filled", "_DATUMFILLED"),
            new Muc(DimArrowheadKind.Integral, "Integral", "_INTEGRAL"),
            new Muc(DimArrowheadKind.None, "None", "_NONE"),
        });

        /// <summary>
        /// An unknown kind makes FirstOrDefault return a default row whose Ten is null, which fails
        /// the pattern, so "Closed filled" from the first row is returned.
        /// </summary>
        public static string Ten(DimArrowheadKind kieu) =>
            TatCa.FirstOrDefault(m => m.Kieu == kieu) is { Ten.Length: > 0 } muc ? muc.Ten : TatCa[0].Ten;

        /// <summary>
        /// Unlike Ten, an unknown kind yields an empty string, as does ClosedFilled itself.
        /// </summary>
        public static string TenKhoi(DimArrowheadKind kieu) =>
            TatCa.FirstOrDefault(m => m.Kieu == kieu) is { Ten.Length: > 0 } muc ? muc.TenKhoi : "";

        public static bool TryDoc(string? chu, out DimArrowheadKind kieu)
        {
            // Set first so the blank case and every false return leave ClosedFilled in the out
            // value.
            kieu = DimArrowheadKind.ClosedFilled;
            var giaTri = (chu ?? "").Trim();
            if (giaTri.Length == 0 || giaTri == ".")
            {
                return true;
            }

            if (int.TryParse(giaTri, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var so))
            {
                // Zero, negatives and numbers past the row count are refused; "4" passes and picks
                // TatCa[3], Dot.
                if (so < 1 || so > TatCa.Count)
                {
                    return false;
                }
                var muc = TatCa[so - 1];
                kieu = muc.Kieu;
                return true;
            }

            // Matching ignores case, spaces, underscores and hyphens, so "_ARCHTICK",
            // "Architectural-tick" and "architecturalTick" all reach ArchitecturalTick; the first
            // matching row wins.
            var khong = Gon(giaTri);
            foreach (var muc in TatCa)
            {
                if (Gon(muc.Ten) == khong
                    || (muc.TenKhoi.Length > 0 && Gon(muc.TenKhoi) == khong)
                    || Gon(muc.Kieu.ToString()) == khong)
                {
                    kieu = muc.Kieu;
                    return true;
                }
            }

            // The shorter "closedfill" spelling is also accepted.
            if (khong == "closedfilled" || khong == "closedfill")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns ClosedFilled for any text TryDoc rejects.
        /// </summary>
        public static DimArrowheadKind TuDimldrblk(string? giaTri) =>
            TryDoc(giaTri, out var kieu) ? kieu : DimArrowheadKind.ClosedFilled;

        private static string Gon(string s) =>
            new string(s.Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-').ToArray()).ToLowerInvariant();
    }
}
