using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Mô hình thuần của hộp thoại UNITS. Trạng thái tạm giữa lần mở và bấm OK — <see cref="Commit"/> mới
/// ghi vào settings.
/// </summary>
public sealed class UnitsDraft
{
    /// <summary>Đơn vị chiều dài, 1..5.</summary>
    public int LengthType { get; private set; } = 2;

    /// <summary>Số thập phân của chiều dài.</summary>
    public int LengthPrecision { get; set; } = 4;

    /// <summary>Kiểu góc, 0..4.</summary>
    public int AngleType { get; private set; }

    /// <summary>Chỉ số vào dãy độ chính xác góc của kiểu góc hiện tại.</summary>
    public int AnglePrecisionIndex { get; set; }

    /// <summary>Góc đo theo chiều kim đồng hồ.</summary>
    public bool Clockwise { get; set; }

    /// <summary>Hướng góc 0°.</summary>
    public double BaseAngle { get; set; }

    /// <summary>Đơn vị chèn — một trong <see cref="UnitsDialogEngine.InsertUnits"/>, mặc định 4.</summary>
    public int InsertUnits { get; set; } = 4;

    /// <summary>Đơn vị ánh sáng (1 hoặc 2).</summary>
    public int Lighting { get; set; } = 2;

    /// <summary>InsertUnits lúc dialog mở lên — <see cref="Commit"/> chỉ ghi đơn vị chèn khi giá trị khác
    /// giá trị này.</summary>
    public int InitialInsertUnits { get; private set; } = 4;

    /// <summary>Độ chính xác góc thực tế đang chọn — gửi xuống engine.</summary>
    public int AuprecValue => UnitsDialogEngine.AuprecFromIndex(AngleType, AnglePrecisionIndex);

    /// <summary>Đổi kiểu chiều dài; giá trị ngoài 1..5 bị bỏ qua.</summary>
    public void SetLengthType(int lunits)
    {
        if (lunits is >= 1 and <= 5)
            LengthType = lunits;
    }

    /// <summary>Như <see cref="SetLengthType"/> cho kiểu góc (0..4). Đổi kiểu thì độ chính xác đang chọn
    /// được kẹp lại vào dãy độ chính xác của kiểu mới.</summary>
    public void SetAngleType(int aunits)
    {
        if (aunits is < 0 or > 4)
            return;
        AngleType = aunits;
        // The index is clamped into the new type's precision list. For example, index 6 with a
        // type offering 5 precisions becomes 4, so AuprecValue never reads past the list.
        AnglePrecisionIndex = Math.Min(AnglePrecisionIndex, UnitsDialogEngine.AnglePrecisionCount(aunits) - 1);
    }

    /// <summary>Bản xem trước chữ mẫu cho chiều dài và góc.</summary>
    public (string Length, string Angle) Sample() =>
        UnitFormatter.Sample(LengthType, LengthPrecision, AngleType, AuprecValue);

    /// <summary>Nạp các giá trị đang hiệu lực vào bản nháp.</summary>
    public static UnitsDraft From(DraftingSettings s, ProjectDocument doc)
    {
        // Any lighting count other than 1 maps to 2.
        var draft = new UnitsDraft
        {
            LengthType = LunitsCommand.ResolveCount(s),
            LengthPrecision = LuprecCommand.ResolveCount(s),
            AngleType = AunitsCommand.ResolveCount(s),
            Clockwise = AngdirCommand.ResolveCount(s) == 1,
            BaseAngle = AngbaseCommand.ResolveValue(s),
            Lighting = s.LightingunitsCount == 1 ? 1 : 2,
        };
        // This must run after AngleType is set, because the precision index is looked up in the
        // list for that angle type.
        draft.AnglePrecisionIndex = UnitsDialogEngine.IndexFromAuprec(draft.AngleType, AuprecCommand.ResolveCount(s));
        // InsertUnits: per-document (doc.DonViChenNguon) rồi registry cá nhân, mặc định 4.
        int effective = doc.DonViChenNguon
            ?? (s.InsunitsLastRun ? InsunitsCommand.ResolveCount(s) : 4);
        // A per-document or registry value that is not in the allowed list falls back to 4.
        draft.InsertUnits = UnitsDialogEngine.InsertUnits.Contains(effective) ? effective : 4;
        // This snapshot lets Commit tell a real user change apart from just opening the dialog and
        // pressing OK. Without it, OK would always write the insert units.
        draft.InitialInsertUnits = draft.InsertUnits;
        return draft;
    }

    /// <summary>Ảnh settings/document cho các giá trị mà UNITS ghi.</summary>
    private readonly record struct Anh(
        int Lunits,
        int Luprec,
        int Aunits,
        int Auprec,
        int Angdir,
        double Angbase,
        int Lighting,
        int? DonViChen,
        int InsunitsCount);

    private static Anh Chup(DraftingSettings s, ProjectDocument doc) => new(
        s.LunitsCount,
        s.LuprecCount,
        s.AunitsCount,
        s.AuprecCount,
        s.AngdirCount,
        s.AngbaseValue,
        s.LightingunitsCount,
        doc.DonViChenNguon,
        s.InsunitsCount);

    private static void Dat(DraftingSettings s, ProjectDocument doc, Anh a)
    {
        s.LunitsCount = a.Lunits;
        s.LuprecCount = a.Luprec;
        s.AunitsCount = a.Aunits;
        s.AuprecCount = a.Auprec;
        s.AngdirCount = a.Angdir;
        s.AngbaseValue = a.Angbase;
        s.LightingunitsCount = a.Lighting;
        doc.DonViChenNguon = a.DonViChen;
        s.InsunitsCount = a.InsunitsCount;
    }

    /// <summary>Áp vào settings/document, đánh dấu <c>*_LastRun</c> cho các giá trị đã đổi và đăng ký undo
    /// ngược lại. Undo/redo phủ cả <c>doc.DonViChenNguon</c>. Trả <c>false</c> nếu không có gì đổi.</summary>
    public bool Commit(CommandContext ctx)
    {
        var s = ctx.Settings;
        var doc = ctx.Document;
        var truoc = Chup(s, doc);
        // The snapshot starts from the current values, so DonViChen and InsunitsCount stay as they
        // are unless the insert units changed.
        var sau = truoc with
        {
            Lunits = LengthType,
            Luprec = LengthPrecision,
            Aunits = AngleType,
            Auprec = AuprecValue,
            Angdir = Clockwise ? 1 : 0,
            Angbase = BaseAngle,
            Lighting = Lighting,
        };

        // Only codes up to 20 reach InsunitsCount. A larger code, such as 21, is written only to
        // the document, and the settings count keeps its old value.
        if (InsertUnits != InitialInsertUnits)
            sau = sau with
            {
                DonViChen = InsertUnits,
                InsunitsCount = InsertUnits <= 20 ? InsertUnits : truoc.InsunitsCount,
            };

        // Record-struct equality compares all nine fields. When nothing changed, nothing is
        // written, no flags are set and no undo entry is pushed.
        if (sau == truoc)
            return false;

        Dat(s, doc, sau);
        if (sau.Lunits != truoc.Lunits)
            s.LunitsLastRun = true;
        if (sau.Luprec != truoc.Luprec)
            s.LuprecLastRun = true;
        if (sau.Aunits != truoc.Aunits)
            s.AunitsLastRun = true;
        if (sau.Auprec != truoc.Auprec)
            s.AuprecLastRun = true;
        if (sau.Angdir != truoc.Angdir)
            s.AngdirLastRun = true;
        if (sau.Angbase != truoc.Angbase)
            s.AngbaseLastRun = true;
        // Insert units count as changed if either the document value or the settings count moved.
        if (sau.DonViChen != truoc.DonViChen || sau.InsunitsCount != truoc.InsunitsCount)
            s.InsunitsLastRun = true;
        // Both closures capture full snapshots, so undo and redo restore all nine values,
        // including the document field.
        ctx.Undo.Push(new GalbeLix.Core.Undo.LambdaUndo(
            "UNITS",
            undo: () => { Dat(s, doc, truoc); ctx.Redraw(); },
            redo: () => { Dat(s, doc, sau); ctx.Redraw(); }));
        ctx.Msg(UnitsCommand.TomTat(s));
        ctx.Redraw();
        return true;
    }
}
