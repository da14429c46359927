namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh chỉ điểm do cửa sổ khác mở (UNITS → CHONGOCHUONG): bên mở theo dõi <see cref="Trang"/>
/// qua <c>CommandEngine.Changed</c> để biết lệnh đã xong hay bị huỷ.
/// </summary>
public abstract class ChonDiemCommand : CadCommandBase
{
    public enum TrangThai { DangChon, Xong, DaHuy }

    public TrangThai Trang { get; protected set; }

    public override void Start(CommandContext ctx) => Trang = TrangThai.DangChon;

    public override void OnCancel(CommandContext ctx)
    {
        base.OnCancel(ctx);
        Trang = TrangThai.DaHuy;
    }
}
