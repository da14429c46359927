using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;
using WpfKey = System.Windows.Input.Key;
using IoFileIO = System.IO.File;
using GalbeLix.Aec;
using DocConstruct = GalbeLix.Core.Document.Construct;    // tránh đụng với GalbeLix.Core.Entities.Construct nếu có
using GalbeLix.Core.Text;
using GalbeLix.Core.Undo;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Ui.Wpf
{
    /// <summary>
    /// Bảng 2D của ứng dụng, vẽ bằng SkiaSharp.
    /// </summary>
    public sealed partial class CadCanvas : SKElement
    {
        private readonly partial struct KhoaAnhNen : IEquatable<KhoaAnhNen>
        {
            /// <summary>
            /// Each field is compared with its type's default comparer, so doubles use
            /// double.Equals and NaN matches NaN. Any field added to this key needs a term here and
            /// a slot in Deconstruct, or cache rebuilds will be missed.
            /// </summary>
            public bool Equals(KhoaAnhNen other)
            {
                return EqualityComparer<int>.Default.Equals(this.dk, other.dk) && EqualityComparer<int>.Default.Equals(this.dl, other.dl) && EqualityComparer<SKColorType>.Default.Equals(this.dm, other.dm) && EqualityComparer<SKAlphaType>.Default.Equals(this.dp, other.dp) && EqualityComparer<double>.Default.Equals(this.dq, other.dq) && EqualityComparer<double>.Default.Equals(this.dr, other.dr) && EqualityComparer<double>.Default.Equals(this.dt, other.dt) && EqualityComparer<double>.Default.Equals(this.du, other.du) && EqualityComparer<double>.Default.Equals(this.dv, other.dv) && EqualityComparer<int>.Default.Equals(this.dw, other.dw) && EqualityComparer<ProjectDocument>.Default.Equals(this.dx, other.dx) && EqualityComparer<DocConstruct>.Default.Equals(this.dy, other.dy) && EqualityComparer<int>.Default.Equals(this.dz, other.dz) && EqualityComparer<int>.Default.Equals(this.ea, other.ea) && EqualityComparer<int>.Default.Equals(this.eb, other.eb) && EqualityComparer<long>.Default.Equals(this.ec, other.ec) && EqualityComparer<int>.Default.Equals(this.ed, other.ed) && EqualityComparer<int>.Default.Equals(this.ee, other.ee) && EqualityComparer<int>.Default.Equals(this.ef, other.ef) && EqualityComparer<PhienSoSanh>.Default.Equals(this.eg, other.eg);
            }

            /// <summary>
            /// Positional deconstruction relies on this parameter order. Swapping two parameters of
            /// the same type, such as TamX and TamY, still compiles but silently mixes up values at
            /// call sites.
            /// </summary>
            public void Deconstruct(out int W, out int H, out SKColorType Kieu, out SKAlphaType KieuAlpha, out double TamX, out double TamY, out double TiLe, out double Yaw, out double Pitch, out int TileMode, out ProjectDocument TaiLieu, out DocConstruct Tang, out int SoVat, out int SoLop, out int SoKhoi, out long PhienBan, out int HoanTac, out int LamLai, out int NhomHoanTac, out PhienSoSanh SoSanh)
            {
                W = this.W;
                H = this.H;
                Kieu = this.Kieu;
                KieuAlpha = this.KieuAlpha;
                TamX = this.TamX;
                TamY = this.TamY;
                TiLe = this.TiLe;
                Yaw = this.Yaw;
                Pitch = this.Pitch;
                TileMode = this.TileMode;
                TaiLieu = this.TaiLieu;
                Tang = this.Tang;
                SoVat = this.SoVat;
                SoLop = this.SoLop;
                SoKhoi = this.SoKhoi;
                PhienBan = this.PhienBan;
                HoanTac = this.HoanTac;
                LamLai = this.LamLai;
                NhomHoanTac = this.NhomHoanTac;
                SoSanh = this.SoSanh;
            }
        }

        /// <summary>
        /// Hop is nullable, so an entry can hold no box.
        /// </summary>
        private readonly record struct MucHopBao((Vec2 A, Vec2 B)? Hop, List<Entity> DanhSach, int SoVat);

        /// <summary>
        /// Record equality compares the Dictionary by reference. Edits to the same dictionary
        /// instance change the key only through the counters and flags beside it.
        /// </summary>
        private readonly record struct KhoaBangHopBao(ProjectDocument TaiLieu, Dictionary<string, BlockDefinition> BangKhoi, int SoKhoi, int HoanTac, int LamLai, int NhomHoanTac, bool PhienBedit, bool PhienRefedit, bool PhienArrayedit);

        private enum HoverVong
        {
            Quang,
            Loi,
        }

        /// <summary>
        /// Display states of a cell.
        /// </summary>
        private enum KieuOSo
        {
            Xam,
            DangChon,
            Trang,
        }
    }
}
