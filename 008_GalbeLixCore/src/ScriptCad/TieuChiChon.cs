/*
 * Carries criteria for picking drawing objects in a script as nullable, settable properties. It
 * has no logic, so the meaning of null, Hoac and KeCaKhoa rests with the code that reads it.
 */
namespace GalbeLix.Core.ScriptCad
{
    /// <summary>Tiêu chí chọn vật trong kịch bản.</summary>
    public sealed class TieuChiChon
    {
        public const string MoiTang = ":tat-ca";

        public string? Loai { get; set; }
        public string? Lop { get; set; }
        public string? Mau { get; set; }
        public string? KieuNet { get; set; }
        public double? BeDayNet { get; set; }
        public string? TenKhoi { get; set; }
        public string? ThuocTinh { get; set; }
        public string? Tang { get; set; }
        public IReadOnlyList<Guid>? Trong { get; set; }
        public bool Hoac { get; set; }
        public bool KeCaKhoa { get; set; }
    }
}
