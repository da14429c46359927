using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System.Collections.Generic;

namespace GalbeLix.IO.Dwg
{
    /// <summary>
    /// Khối động nguồn — dựng hoàn toàn trong bộ nhớ: các vật, trạng thái hiển thị,
    /// và các tham số/hành động động (lật, khoảng cách, xoay, bảng tra, cục, XY).
    /// </summary>
    public sealed class KhoiDongNguon
    {
        /// <summary>Tên khối.</summary>
        public string Ten { get; set; } = "";

        /// <summary>Vị trí hiển thị.</summary>
        public Vec2 ViTriHienThi { get; set; }

        /// <summary>Tên hiển thị.</summary>
        public string? TenHienThi { get; set; }

        /// <summary>Danh sách vật của khối.</summary>
        public List<Entity> Vat { get; } = new();

        /// <summary>Cờ ẩn sẵn theo từng vật.</summary>
        public List<bool> AnSan { get; } = new();

        /// <summary>Tập chỉ số vật.</summary>
        public HashSet<int> VatDoHienThiQuan { get; } = new();

        /// <summary>Các trạng thái hiển thị (tên + tập vật hiển thị).</summary>
        public List<(string Ten, HashSet<int> VatHienThi)> TrangThai { get; } = new();

        /// <summary>Danh sách lật.</summary>
        public List<LatNguon> Lat { get; } = new();

        /// <summary>Danh sách khoảng cách.</summary>
        public List<KhoangCachNguon> KhoangCach { get; } = new();

        /// <summary>Danh sách xoay.</summary>
        public List<XoayNguon> Xoay { get; } = new();

        /// <summary>Tập bảng tra.</summary>
        public List<BangTraNguon> BangTra { get; } = new();

        /// <summary>Danh sách tham số Cục.</summary>
        public List<CucNguon> Cuc { get; } = new();

        /// <summary>Tập cạnh chính.</summary>
        public List<(string Ten, Vec2 A, Vec2 B, bool Ngang)> CanhChinh { get; } = new();

        /// <summary>Danh sách tham số XY.</summary>
        public List<XyNguon> Xy { get; } = new();
    }

    /// <summary>
    /// Tham số XY (nguồn).
    /// </summary>
    public sealed class XyNguon
    {
        /// <summary>Ma tham so.</summary>
        public int MaThamSo { get; set; }
        /// <summary>Ten.</summary>
        public string Ten { get; set; } = "";
        /// <summary>A.</summary>
        public Vec2 A { get; set; }
        /// <summary>B.</summary>
        public Vec2 B { get; set; }
        /// <summary>Danh sách hanhdong.</summary>
        public List<KeoXyNguon> HanhDong { get; } = new();
        /// <summary>Giá trị nhỏ nhất tham số XY.</summary>
        public double Min { get; set; }
        /// <summary>Giá trị lớn nhất tham số XY.</summary>
        public double Max { get; set; }
        /// <summary>Bước nhảy lưới tham số XY.</summary>
        public double Buoc { get; set; }
        /// <summary>Giá trị nhỏ nhất theo chiều dọc.</summary>
        public double MinDoc { get; set; }
        /// <summary>Giá trị lớn nhất theo chiều dọc.</summary>
        public double MaxDoc { get; set; }
        /// <summary>Bước nhảy lưới theo chiều dọc.</summary>
        public double BuocDoc { get; set; }
    }

    /// <summary>Một bước Kéo của Tham số XY.</summary>
    public sealed class KeoXyNguon
    {
        /// <summary>Góc cơ sở.</summary>
        public Vec2 GocCo { get; set; }
        /// <summary>Kiểu hành động.</summary>
        public BlockActionKind Kieu { get; set; } = BlockActionKind.Stretch;
        /// <summary>Hệ số nhân, mặc định (1, 1).</summary>
        public Vec2 HeSo { get; set; } = new Vec2(1, 1);
        /// <summary>Chỉ số vật.</summary>
        public List<int> ChiSoVat { get; } = new();
        /// <summary>Khung.</summary>
        public List<Vec2> Khung { get; } = new();
    }

    /// <summary>
    /// Tham số Cục (nguồn).
    /// </summary>
    public sealed class CucNguon
    {
        /// <summary>Ma tham so.</summary>
        public int MaThamSo { get; set; }
        /// <summary>Ten.</summary>
        public string Ten { get; set; } = "";
        /// <summary>A.</summary>
        public Vec2 A { get; set; }
        /// <summary>B.</summary>
        public Vec2 B { get; set; }
        /// <summary>Danh sách hanhdong.</summary>
        public List<KeoCucNguon> HanhDong { get; } = new();
        /// <summary>Giá trị nhỏ nhất tham số Cục.</summary>
        public double Min { get; set; }
        /// <summary>Giá trị lớn nhất tham số Cục.</summary>
        public double Max { get; set; }
        /// <summary>Bước nhảy lưới tham số Cục.</summary>
        public double Buoc { get; set; }
        /// <summary>Góc nhỏ nhất tham số Cục.</summary>
        public double GocMin { get; set; }
        /// <summary>Góc lớn nhất tham số Cục.</summary>
        public double GocMax { get; set; }
        /// <summary>Bước nhảy góc tham số Cục.</summary>
        public double BuocGoc { get; set; }
    }

    /// <summary>
    /// Một bước Kéo của tham số Cục.
    /// </summary>
    public sealed class KeoCucNguon
    {
        /// <summary>Chỉ số vật bị kéo.</summary>
        public List<int> ChiSoKeo { get; } = new();
        /// <summary>Góc lệch khi đăng ký hành động kéo Cục.</summary>
        public double GocLech { get; set; }
        /// <summary>Hệ số co/giãn, mặc định 1.0.</summary>
        public double HeSo { get; set; } = 1.0;
        /// <summary>Chỉ số vật xoay.</summary>
        public List<int> ChiSoXoay { get; } = new();
        /// <summary>Khung.</summary>
        public List<Vec2> Khung { get; } = new();
    }

    /// <summary>
    /// Metadata bảng tra.
    /// </summary>
    public sealed class BangTraNguon
    {
        /// <summary>Ten.</summary>
        public string Ten { get; set; } = "";
        /// <summary>
        /// This is the lookup table's position. It is a plain settable value with no default beyond
        /// the Vec2 default.
        /// </summary>
        public Vec2 ViTri { get; set; }
        /// <summary>
        /// The Nhan labels start empty and are get-only, so callers fill this one list instance and
        /// cannot replace it.
        /// </summary>
        public List<string> Nhan { get; } = new();
        /// <summary>Danh sách cột của bảng tra (mã cột, tên, danh sách giá trị).</summary>
        public List<(int MaCot, string Ten, List<string> GiaTriList)> Cot { get; } = new();
    }

    /// <summary>Thông tin xoay.</summary>
    public sealed class XoayNguon
    {
        /// <summary>Ten.</summary>
        public string Ten { get; set; } = "";
        /// <summary>A.</summary>
        public Vec2 A { get; set; }
        /// <summary>B.</summary>
        public Vec2 B { get; set; }
        /// <summary>Chỉ số vật.</summary>
        public List<int> ChiSoVat { get; } = new();
    }

    /// <summary>
    /// Tham số Khoảng cách (nguồn).
    /// </summary>
    public sealed class KhoangCachNguon
    {
        /// <summary>Ma tham so.</summary>
        public int MaThamSo { get; set; }
        /// <summary>Ten.</summary>
        public string Ten { get; set; } = "";
        /// <summary>A.</summary>
        public Vec2 A { get; set; }
        /// <summary>B.</summary>
        public Vec2 B { get; set; }
        /// <summary>Đo từ giữa.</summary>
        public bool DoTuGiua { get; set; }
        /// <summary>Giá trị nhỏ nhất tham số khoảng cách.</summary>
        public double Min { get; set; }
        /// <summary>Giá trị lớn nhất tham số khoảng cách.</summary>
        public double Max { get; set; }
        /// <summary>Bước nhảy lưới.</summary>
        public double Buoc { get; set; }
        /// <summary>Danh sách hanhdong.</summary>
        public List<KeoNguon> HanhDong { get; } = new();
        /// <summary>Danh sách đổi trục.</summary>
        public List<DoiTrucNguon> DoiTruc { get; } = new();
    }

    /// <summary>Một đổi trục gắn với tham số Khoảng cách.</summary>
    public sealed class DoiTrucNguon
    {
        /// <summary>Mã lật.</summary>
        public int MaLat { get; set; }
        /// <summary>Theo điểm đầu.</summary>
        public bool TheoDiemDau { get; set; }
        /// <summary>Góc lệch.</summary>
        public double GocLech { get; set; }
        /// <summary>Hệ số, mặc định 1.0.</summary>
        public double HeSo { get; set; } = 1.0;
    }

    /// <summary>
    /// Hành động của tham số Khoảng cách.
    /// </summary>
    public sealed class KeoNguon
    {
        /// <summary>Kiểu hành động.</summary>
        public BlockActionKind Kieu { get; set; }
        /// <summary>Chỉ số vật.</summary>
        public List<int> ChiSoVat { get; } = new();
        /// <summary>Hằng số góc lệch khi chuyển trục.</summary>
        public double GocLech { get; set; }
        /// <summary>Hệ số lệch theo trục.</summary>
        public double HeSoRieng { get; set; } = 1.0;
        /// <summary>Khung.</summary>
        public List<Vec2> Khung { get; } = new();
        /// <summary>Hệ số co/giãn, mặc định 1.0.</summary>
        public double HeSo { get; set; } = 1.0;
        /// <summary>Khoảng nhảy.</summary>
        public double KhoangCot { get; set; }
        /// <summary>Hướng riêng; để null nếu không dùng.</summary>
        public Vec2? HuongRieng { get; set; }

        /// <summary>Góc cơ sở.</summary>
        public Vec2 GocCo { get; set; }
        /// <summary>
        /// Theo điểm đầu.
        /// </summary>
        public bool TheoDiemDau { get; set; }
    }

    /// <summary>Lật nguồn.</summary>
    public sealed class LatNguon
    {
        /// <summary>Ma tham so.</summary>
        public int MaThamSo { get; set; }
        /// <summary>Ma hanh dong.</summary>
        public int MaHanhDong { get; set; }
        /// <summary>Ten.</summary>
        public string Ten { get; set; } = "";
        /// <summary>A.</summary>
        public Vec2 A { get; set; }
        /// <summary>B.</summary>
        public Vec2 B { get; set; }
        /// <summary>Chỉ số vật.</summary>
        public List<int> ChiSoVat { get; } = new();
    }
}
