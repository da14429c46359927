namespace GalbeLix.Core.Ui;

/// <summary>
/// Trạng thái một bảng neo cạnh vùng vẽ (cây dự án, thuộc tính, công cụ, trợ lý):
/// hiện/ẩn, ghim hay tự ẩn (chỉ còn thẻ hẹp, bung ra khi bấm), bề rộng khi neo và bên neo.
/// </summary>
public sealed class PaletteDockState
{
    /// <summary>Bề rộng cột khi bảng tự ẩn chỉ còn thẻ dọc.</summary>
    public const double CollapsedTabWidth = 22;

    /// <summary>Quãng kéo ngang tiêu đề (px) đủ để đổi bảng sang bên kia.</summary>
    public const double KhoangKeoDoiBen = 120;

    private double _dockedWidth = 220;
    private bool _bungRa;

    public double MinDockedWidth { get; init; } = 120;
    public double MaxDockedWidth { get; init; } = 600;

    public PaletteSide Side { get; private set; } = PaletteSide.Trai;
    public bool IsVisible { get; private set; } = true;
    public bool IsPinned { get; private set; } = true;

    /// <summary>Bề rộng khi hiện nội dung, luôn trong [MinDockedWidth, MaxDockedWidth].</summary>
    public double DockedWidth => Math.Clamp(_dockedWidth, MinDockedWidth, Math.Max(MinDockedWidth, MaxDockedWidth));

    /// <summary>Nội dung hiện khi bảng đang hiện và được ghim, hoặc đang bung tạm khi tự ẩn.</summary>
    public bool ShowsContent => IsVisible && (IsPinned || _bungRa);

    /// <summary>Thẻ dọc hiện khi bảng đang hiện nhưng tự ẩn và chưa bung.</summary>
    public bool ShowsCollapsedTab => IsVisible && !ShowsContent;

    /// <summary>Bề rộng cột: 0 khi ẩn, bề rộng neo khi hiện nội dung, bề rộng thẻ khi thu lại.</summary>
    public double ColumnWidth => !IsVisible ? 0 : ShowsContent ? DockedWidth : CollapsedTabWidth;

    public void SetSide(PaletteSide side) => Side = side;

    public void DoiBen() => Side = Side == PaletteSide.Trai ? PaletteSide.Phai : PaletteSide.Trai;

    public void SetVisible(bool visible)
    {
        IsVisible = visible;
        _bungRa = false;
    }

    public void SetPinned(bool pinned)
    {
        IsPinned = pinned;
        _bungRa = false;
    }

    public void TogglePinned() => SetPinned(!IsPinned);

    /// <summary>Bấm thẻ tự ẩn: bung nội dung ra tạm thời.</summary>
    public void BungRa()
    {
        if (IsVisible && !IsPinned) _bungRa = true;
    }

    /// <summary>Chuột rời bảng: bảng tự ẩn đang bung thì thu lại thành thẻ.</summary>
    public void OnPointerLeave()
    {
        if (!IsPinned) _bungRa = false;
    }

    public void SetDockedWidth(double width) => _dockedWidth = Math.Clamp(width, MinDockedWidth, Math.Max(MinDockedWidth, MaxDockedWidth));

    /// <summary>
    /// Kéo tiêu đề ngang đủ xa về phía bên kia chưa: bảng bên trái phải kéo sang phải
    /// (dịch chuyển dương), bảng bên phải kéo sang trái.
    /// </summary>
    public static bool KeoDuXaDeDoiBen(PaletteSide side, double dichChuyenNgang)
        => side == PaletteSide.Trai ? dichChuyenNgang >= KhoangKeoDoiBen : dichChuyenNgang <= -KhoangKeoDoiBen;
}
