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
            Trong,
            // The field being typed in and the active field are drawn selected.
            DangSua = DangChon,
            Vang = DangChon,
        }
    }
}
