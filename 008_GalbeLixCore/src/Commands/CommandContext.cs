using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Core.Commands;

/// <summary>Ngữ cảnh chung cho các lệnh: bản vẽ, thiết lập, undo, camera và các hook giao diện.</summary>
public sealed class CommandContext
{
    /// <summary>Kích thước mặc định khi run_in cắt bản vẽ theo phạm vi nhưng không chỉ
    /// rộng/cao tường minh.</summary>
    public const double RongVungVeMacDinh = 1200;
    public const double CaoVungVeMacDinh = 800;

    public required ProjectDocument Document { get; set; }
    public required DraftingSettings Settings { get; init; }
    public required SnapEngine Snap { get; init; }
    public required UndoStack Undo { get; init; }
    public required Camera2D Camera { get; init; }
    public Action<string>? WriteMessage { get; init; }
    public Action? RequestRedraw { get; init; }

    /// <summary>Hiện panel đang chọn đối tượng (có nhãn) để người vẽ xác nhận, trước
    /// các thao tác xóa/trải dải lên nhiều đối tượng. Trả về true nếu được phép tiếp tục.
    /// Apps/GalbeLix gắn panel; khi không có (headless/động cơ) coi như cho phép tiếp tục.</summary>
    public Func<System.Collections.Generic.IEnumerable<GalbeLix.Core.Entities.Entity>, string, bool>? ConfirmSelection { get; init; }

    /// <summary>Cho phép Core đo chiều rộng/chiều cao của vùng vẽ khi run_in cắt theo phạm vi.</summary>
    public Func<(double Width, double Height)>? DoVungVe { get; init; }

    public (double Width, double Height) KichThuocVungVe()
    {
        var kichThuoc = DoVungVe?.Invoke() ?? (0.0, 0.0);
        // A missing hook yields (0, 0), and any size below 1 or not finite falls back to 1200 ×
        // 800. A measured 1920 × 1080 passes through unchanged, while 0.5 × 900 becomes 1200 ×
        // 800.
        return double.IsFinite(kichThuoc.Width) && double.IsFinite(kichThuoc.Height) &&
               kichThuoc.Width >= 1 && kichThuoc.Height >= 1
            ? kichThuoc
            : (RongVungVeMacDinh, CaoVungVeMacDinh);
    }

    /// <summary>Mô tả thiết lập hiển thị hiện hành (áp dụng ngay/ghi trong file) cho lệnh
    /// "huong dan"; gắn bởi Apps/GalbeLix. Không có thì lệnh bỏ qua mục này.</summary>
    public Func<string>? DescribeDisplaySettings { get; init; }

    /// <summary>Lưu trữ file thiết lập CHUNG + đường dẫn tải/thả (tự khởi tạo nếu null).</summary>
    public Drafting.WorkspaceStore? WorkspaceStore { get; init; }

    /// <summary>Thư viện lệnh gõ tắt tùy chỉnh chung (GalbeLixActions*.bkm; tự khởi tạo nếu null).</summary>
    public Drafting.ActionMacroStore? ActionMacros { get; init; }

    /// <summary>Cung cấp 2 giá trị mở rộng của bản lưu (null = không có).</summary>
    public Func<(double, double)>? ReadWorkspaceExtras { get; init; }

    /// <summary>Áp giá trị mở rộng từ bản lưu (gắn bởi Apps/GalbeLix).</summary>
    public Action<double, double>? ApplyWorkspaceExtras { get; init; }

    /// <summary>Bộ lệnh — do MainViewModel tạo và gắn vào (tự tham chiếu nên để sau init).</summary>
    public CommandEngine? Commands { get; init; }
    public Action<string>? SaveProjectAs { get; init; }
    public Action<string>? LoadProject { get; init; }
    public Func<string, ProjectDocument>? LoadProjectDocument { get; init; }
    /// <summary>So sánh bản vẽ (DDIFF): nạp bản vẽ của file đã đóng (không mở tab) làm vùng
    /// đích so sánh. Do Apps/GalbeLix gắn; null khi chưa gắn.</summary>
    public Func<string, ProjectDocument>? DocBanVeSoSanh { get; init; }
    public Action<ProjectDocument, string>? SaveProjectDocument { get; init; }
    public Action<ProjectDocument>? OnDocumentReplaced { get; init; }
    public Action<ProjectDocument>? MoBanVeMoi { get; init; }
    /// <summary>Bản vẽ mới ("New") — hành động mở tab của Apps/GalbeLix, trả document
    /// đang mở. Null ở Core/Test.</summary>
    public Func<ProjectDocument>? TaoBanVeMoi { get; init; }
    public Action<string>? PlotExport { get; init; }
    public Action<string>? PdfExport { get; init; }
    public Action<string, string>? LayoutExport { get; init; }
    public Action<string>? DxfExport { get; init; }
    public Action<string>? ImportDwg { get; init; }
    public Func<bool>? IsDocumentDirty { get; init; }

    /// <summary>Liệt kê các bản vẽ đang mở (cho trường hợp đối số @tênTab).</summary>
    public Func<System.Collections.Generic.IReadOnlyList<GalbeLix.Core.Document.ProjectDocument>>? OpenDocuments { get; init; }
    public Action<string, string>? ExportTextFile { get; init; }

    /// <summary>Mở liên kết web/tài liệu (mặc định trình duyệt của hệ điều hành).
    /// Null ngoài Apps/GalbeLix (lệnh tự bỏ qua).</summary>
    public Action<string>? OpenUrl { get; init; }

    /// <summary>Mở file bằng ứng dụng gắn liền của hệ điều hành (PDF, ảnh...).</summary>
    public Action<string>? OpenDocument { get; init; }
    public Func<string, string>? ImportTextFile { get; init; }
    public Func<CadBlockReference, System.Collections.Generic.IReadOnlyList<DongThuocTinh>,
        System.Collections.Generic.IReadOnlyList<SuaMotThuocTinh>>? HopThoaiSuaThuocTinh { get; set; }
    public Func<ThietLapQLeader, ThietLapQLeader>? HopThoaiThietLapQLeader { get; set; }

    /// <summary>
    /// The count rises on every message, even when no WriteMessage hook is attached.
    /// </summary>
    public int MessageCount { get; private set; }

    public void Msg(string text) { MessageCount++; WriteMessage?.Invoke(text); }

    /// <summary>Thông điệp có nhãn tên lệnh hiện hành (vd "DT: ...").</summary>
    public void MsgTuLenh(string text)
    {
        var cmd = Commands?.Active?.Name;
        // The command-name prefix is added only when an active command has a non-empty name.
        Msg(cmd is { Length: > 0 } ? cmd + ": " + text : text);
    }

    public void Redraw() => RequestRedraw?.Invoke();

    /// <summary>Thay bộ dữ liệu bản vẽ (lưu/mở/tạo mới) — gỡ chọn trước vì ObjectId cũ
    /// không còn hợp lệ; OnDocumentReplaced xóa undo/dòng lệnh/dirty theo từng tổng hợp.</summary>
    public void ReplaceDocument(Func<ProjectDocument> factory)
    {
        // The selection is cleared on the old document before the factory runs, because its
        // ObjectIds do not carry over.
        Document.ClearSelection();
        var doc = factory();
        Document = doc;
        OnDocumentReplaced?.Invoke(doc);
    }

    /// <summary>Thêm đối tượng dùng MÀU HIỆN HÀNH. Hình sao chép dùng AddWithUndo để
    /// giữ màu gốc.</summary>
    public void AddNewWithUndo(Entity entity, string name)
    {
        // Only an entity with no color set receives the current color. Copied shapes go through
        // AddWithUndo so they keep their source color.
        ColorCommand.ApplyCurrentColorIfUnset(entity, this);
        AddWithUndo(entity, name);
    }

    public void AddWithUndo(Entity entity, string name)
    {
        Document.AddEntity(entity);
        var construct = Document.ActiveConstruct
            ?? throw new InvalidOperationException("Không có construct active.");
        // Ghi lại các liên kết bị tháo khi hoàn tác để gắn lại khi làm lại.
        var goMoiNoi = ReferenceDetach.Empty;
        // The entity is already in the document, so the first delegate undoes by removing it and
        // keeps the detached links. Redo restores the entity and then reattaches those links. The
        // detach starts as Empty, so a redo with nothing recorded reattaches nothing.
        Undo.Push(new LambdaUndo(name,
            () => goMoiNoi = Document.RemoveEntitiesIn(construct, [entity], false),
            () => { Document.RestoreEntities(construct, [entity]); goMoiNoi.Undo(); }));
        Redraw();
    }

    public void RemoveWithUndo(IReadOnlyList<Entity> entities, string name)
    {
        // Nhóm đối tượng theo SỞ HỮU construct (không ăn theo construct hiện hành —
        // đối tượng tầng ẩn vẫn phải thu hồi về đúng tầng sau khi hoàn tác).
        var allocated = new List<(Construct Owner, List<Entity> Items)>();
        foreach (var entity in entities)
        {
            if (entity is null)
            {
                continue;
            }
            // An entity found in no construct is grouped under the active construct. With no
            // active construct either, it is skipped.
            var owner = Document.Constructs.FirstOrDefault(c => c.Entities.Contains(entity))
                         ?? Document.ActiveConstruct;
            if (owner is null)
            {
                continue;
            }
            // The default tuple has null Items, which marks that this owner has no group yet.
            var slot = allocated.FirstOrDefault(x => ReferenceEquals(x.Owner, owner));
            if (slot.Items is null)
            {
                slot = (owner, []);
                allocated.Add(slot);
            }
            // The slot is a copy of the tuple, but its list is the same object as the one stored
            // in allocated, so the entity lands in the group.
            slot.Items.Add(entity);
        }

        // When every entry was null or had no owner, no undo step is pushed and no redraw happens.
        if (allocated.Count == 0)
        {
            return;
        }

        // Hatch liên kết: báo trước khi xóa đối tượng biên.
        Drafting.HatchAssociation.BaoTruocKhiXoa(
            Document, entities.Where(e => e is not null).Select(e => e.Id).ToHashSet(), Msg);

        // ToList runs the removal once, right here, and keeps each group's detach result for undo.
        // A lazy Select would remove nothing now and would remove again on every enumeration.
        var removed = allocated.Select(group => (
            group.Owner,
            Items: (IReadOnlyList<Entity>)group.Items,
            GoMoiNoi: Document.RemoveEntitiesIn(group.Owner, group.Items, true))).ToList();

        // The first delegate undoes by restoring each group into its own construct and reattaching
        // its links. The second redoes by removing again without the flag used in the first
        // removal.
        Undo.Push(new LambdaUndo(name,
            () =>
            {
                foreach (var r in removed)
                {
                    Document.RestoreEntities(r.Owner, r.Items);
                    r.GoMoiNoi.Undo();
                }
            },
            () =>
            {
                foreach (var r in removed)
                {
                    Document.RemoveEntitiesIn(r.Owner, r.Items, false);
                }
            }));
        Redraw();
    }

    /// <summary>Gắn bước undo cho 1 lần thay đổi hình học ĐÃ thực hiện HOÀN CHỈNH của một entity có sẵn.</summary>
    public void PushGeometryUndo(Entity target, Entity before, Entity after, string name)
    {
        // The geometry has already changed, so the spatial index is stale before the undo step is
        // even pushed.
        Document.InvalidateSpatialIndex();
        Undo.Push(new LambdaUndo(name,
            () => { EntityGeometry.CopyGeom(before, target); Document.InvalidateSpatialIndex(); Redraw(); },
            () => { EntityGeometry.CopyGeom(after, target); Document.InvalidateSpatialIndex(); Redraw(); }));
        // The solver runs after the geometry step is pushed, so whatever it records comes after
        // that step on the stack.
        ConstraintSolver.SolveAndRecord(this, name, [target.Id]);
        // Hatch liên kết mà hình đổi → vẽ lại (ngưỡng HPGAPTOL).
        var regen = Drafting.HatchAssociation.Take(Document, new HashSet<Guid> { target.Id }, Msg, Settings.HpgaptolValue);
        // An empty regeneration is not pushed, so undo does not gain a step that does nothing.
        if (!regen.IsEmpty)
        {
            Undo.Push(regen);
        }
    }
}
