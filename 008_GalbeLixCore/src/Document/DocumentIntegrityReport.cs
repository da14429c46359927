using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Báo cáo toàn vẹn dữ liệu của một tài liệu.
///
/// <para>Đây là tầng <em>chẩn đoán</em>; tầng kia mới là sửa chữa và lưu lại. Gom
/// về một chỗ vì <see cref="GalbeLix.Shell.UI.MainWindow"/> và trang
/// <c>DiagnosticsPage</c> đều cần cùng một con số, và việc hai nơi tự đếm riêng
/// là cách cho hai giá trị lệch nhau mà không ai biết.</para>
/// </summary>
public sealed class DocumentIntegrityReport
{
    // Giữ THEO CẶP (vật, mã lỗi) chứ không nhét mã lỗi lại vào trong từng vật: một
    // bản vẽ cầm nhiều mối nối lỗi thì mã lỗi mới là câu trả lời cho "nối lỗi vào đâu".
    public IReadOnlyList<(Entity Entity, string Reference, Guid MissingId)> DanglingReferences { get; }
    public IReadOnlyList<DuplicateIdGroup> DuplicateIdGroups { get; }
    public IReadOnlyList<Entity> MissingLayerEntities { get; }
    public IReadOnlyList<Entity> MissingLevelEntities { get; }
    public IReadOnlyList<CadBlockReference> MissingBlockInserts { get; }

    /// <summary>Chỗ chèn khối lủng NẰM Ở TRONG MỘT ĐỊNH NGHĨA KHỐI khác: tên khối
    /// chèn kèm theo, để báo cho người làm biết PHẢI đi sửa định nghĩa đó (không
    /// sửa ở đây, và cũng không thể tự sửa — xem chỗ gọi).</summary>
    public IReadOnlyList<(string BlockName, CadBlockReference Insert)> MissingBlockInsertsInBlocks { get; }
    public IReadOnlyList<IntegrityIssue> Issues { get; }

    /// <summary>
    /// The counts are views over the lists above, so they can never drift from what Analyze
    /// collected.
    /// </summary>
    public int DanglingReferenceCount => DanglingReferences.Count;
    public int DuplicateIdGroupCount => DuplicateIdGroups.Count;
    public int MissingLayerCount => MissingLayerEntities.Count;
    public int MissingLevelCount => MissingLevelEntities.Count;
    /// <summary>
    /// Counts both top-level inserts and inserts nested inside block definitions, so it can exceed
    /// MissingBlockInserts.Count.
    /// </summary>
    public int MissingBlockInsertCount =>
        MissingBlockInserts.Count + MissingBlockInsertsInBlocks.Count;
    public int IssueCount => Issues.Count;

    /// <summary>
    /// Broken dynamic-block declarations only appear in Issues, so a report can have every per-kind
    /// count at zero and still not be clean.
    /// </summary>
    public bool IsClean => Issues.Count == 0;

    /// <summary>
    /// True if any single issue can be fixed automatically, even when others in the same report
    /// cannot.
    /// </summary>
    public bool HasAutoFixable => Issues.Any(i => i.AutoFixable);

    /// <summary>
    /// Còn lỗi loại <em>chỉ</em> sửa được bằng cách vứt thứ khác đi — dùng để chặn
    /// một lần bấm Sửa duy nhất khi vừa sửa tên layer/tầng vừa vứt mối nối lỗi, và
    /// để bắt buộc hỏi riêng khi một mã định danh bị trùng (vì sửa nó là bỏ mất một
    /// bản ghi, không phải tự suy ra được ý định của người vẽ).
    /// </summary>
    public bool HasExtraAutoFixable => MissingLevelCount > 0 || DuplicateIdGroupCount > 0;

    private DocumentIntegrityReport(
        IReadOnlyList<(Entity, string, Guid)> dangling,
        IReadOnlyList<DuplicateIdGroup> duplicateIds,
        IReadOnlyList<Entity> missingLayer,
        IReadOnlyList<Entity> missingLevel,
        IReadOnlyList<CadBlockReference> missingBlockInserts,
        IReadOnlyList<(string, CadBlockReference)> missingBlockInsertsInBlocks,
        IReadOnlyList<IntegrityIssue> issues)
    {
        DanglingReferences = dangling;
        DuplicateIdGroups = duplicateIds;
        MissingLayerEntities = missingLayer;
        MissingLevelEntities = missingLevel;
        MissingBlockInserts = missingBlockInserts;
        MissingBlockInsertsInBlocks = missingBlockInsertsInBlocks;
        Issues = issues;
    }

    /// <summary>
    /// Chạy các bộ quét có sẵn rồi chuẩn hoá kết quả về một câu nói mỗi loại.
    /// Mỗi câu nói phải nêu ĐỐI TƯỢNG NÀO và HẬU QUẢ THẾ NÀO — hai thứ làm một
    /// "lỗi" trở thành thứ không thể bỏ qua.
    /// </summary>
    public static DocumentIntegrityReport Analyze(ProjectDocument doc)
    {
        // Each scan runs once here and its result is kept as is, so the counts and the messages
        // below always come from the same data.
        var dangling = DocumentAudit.FindDanglingReferences(doc);
        var duplicateIds = DocumentAudit.FindDuplicateIds(doc);
        var missingLayer = DocumentAudit.FindOrphanLayerEntities(doc);
        var missingLevel = DocumentAudit.FindOrphanLevelEntities(doc);
        var missingBlockInserts = DocumentAudit.FindMissingBlockInserts(doc);
        var missingBlockInsertsInBlocks = DocumentAudit.FindMissingBlockInsertsInBlocks(doc);

        // Issues are appended kind by kind in a fixed order; DescribeLines groups by kind in
        // first-appearance order and relies on that order.
        var issues = new List<IntegrityIssue>();

        foreach (var (entity, reference, missingId) in dangling)
        {
            issues.Add(new IntegrityIssue(IntegrityIssueKind.DanglingReference,
                $"Mối nối hụt — {DocumentAudit.DescribeEntity(doc, entity)} còn nối tới một đối tượng " +
                $"không còn trong tài liệu (mối nối {reference}, mã đích {DocumentAudit.ShortId(missingId)}). " +
                "Hậu quả: nó vẫn nằm trong tệp và vẫn được đếm khi thống kê, nhưng cái nó bám vào thì không còn — " +
                "sửa cái kia nó không đi theo, và tệp gửi sang phần mềm khác hỏng đúng ở chỗ này.",
                AutoFixable: false));
        }

        foreach (var group in duplicateIds)
        {
            // The message names at most three objects; for a group of 5 the sample lists three,
            // then "… và 2 cái nữa".
            var sample = string.Join("; ", group.Entities.Take(3).Select(e => DocumentAudit.DescribeEntity(doc, e)));
            if (group.Count > 3) sample += $"; … và {group.Count - 3} cái nữa";
            issues.Add(new IntegrityIssue(IntegrityIssueKind.DuplicateId,
                $"Trùng mã định danh — {group.Count} đối tượng cùng mang mã {DocumentAudit.ShortId(group.Id)}: {sample}. " +
                "Hậu quả: mọi thao tác tra theo mã (xoá, hoàn tác, nối kích thước vào tường) " +
                "chỉ gặp cái đầu tiên; những cái sau trở thành vô hình với lệnh — sửa mãi không thấy đổi. " +
                "Thường gặp khi nhập cùng một tệp bản vẽ ngoài hai lần.",
                AutoFixable: true));
        }

        foreach (var entity in missingLayer)
        {
            issues.Add(new IntegrityIssue(IntegrityIssueKind.MissingLayer,
                $"Layer không tồn tại — {DocumentAudit.DescribeEntity(doc, entity)} trỏ tới một layer không còn " +
                "trong bản vẽ. Hậu quả: nó vẽ theo màu và nét mặc định, tắt hay khoá layer đều không tác dụng " +
                "lên nó, và bản in ra khác thứ đang thấy trên màn hình.",
                AutoFixable: true));
        }

        foreach (var entity in missingLevel)
        {
            issues.Add(new IntegrityIssue(IntegrityIssueKind.MissingLevel,
                $"Tầng không tồn tại — {DocumentAudit.DescribeEntity(doc, entity)} thuộc một tầng không còn " +
                "trong dự án. Hậu quả: chuyển tầng thì nó không hiện ở tầng nào cả — coi như biến mất khỏi " +
                "bản vẽ, trong khi vẫn nằm trong tệp và vẫn tính vào bảng thống kê.",
                AutoFixable: true));
        }

        foreach (var insert in missingBlockInserts)
        {
            // A blank or whitespace block name gets a placeholder, so the message never shows
            // empty quotes.
            var name = string.IsNullOrWhiteSpace(insert.BlockName) ? "(chưa đặt tên)" : insert.BlockName;
            issues.Add(new IntegrityIssue(IntegrityIssueKind.MissingBlockDefinition,
                $"Khối chèn thiếu định nghĩa — chỗ chèn khối '{name}' " +
                $"({DocumentAudit.DescribeEntity(doc, insert)}) không có định nghĩa khối nào mang tên đó. " +
                "Hậu quả: chỗ ấy trống trơn trên bản vẽ nhưng bảng kê khối vẫn đếm nó, nên số lượng trong hồ sơ " +
                "nhiều hơn thứ vẽ ra.",
                AutoFixable: true));
        }

        // ĐỊNH NGHĨA KHỐI ĐỘNG KHAI SAI: báo THẲNG LỖI, tìm
        // ngay lúc chẩn đoán chứ không đợi đến lúc một chỗ kéo mà không ăn.
        foreach (var block in doc.Blocks.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Blocks are walked in case-insensitive name order so the issue list stays stable from
            // one run to the next.
            foreach (var loi in KhoiDong.SoatKhoiDong(block))
            {
                issues.Add(new IntegrityIssue(IntegrityIssueKind.KhoiDongKhaiSai,
                    $"Khối động khai sai — {loi} "
                    + "Hậu quả: bộ áp tham số chạy trong lượt vẽ lại nên không kêu được, nó lặng lẽ lùi về mặc "
                    + "định; người vẽ chỉ thấy khối kéo không ăn hoặc ra sai bề rộng, và mọi bản chèn đã dựng từ "
                    + "khối này đều mang cái sai đó.",
                    AutoFixable: false));
            }
        }

        // These are reported after the top-level inserts and are never auto-fixable, because
        // removing them would change every place that inserts the enclosing block.
        foreach (var (blockName, insert) in missingBlockInsertsInBlocks)
        {
            var name = string.IsNullOrWhiteSpace(insert.BlockName) ? "(chưa đặt tên)" : insert.BlockName;
            issues.Add(new IntegrityIssue(IntegrityIssueKind.MissingBlockDefinition,
                $"Khối chèn thiếu định nghĩa — bên trong định nghĩa khối '{blockName}' có chỗ chèn khối " +
                $"'{name}' không tồn tại. Hậu quả: mọi chỗ đang chèn '{blockName}' đều thiếu phần đó. " +
                "Không tự sửa được: xoá nó là sửa chính định nghĩa khối, mọi chỗ chèn khối ấy đổi theo — " +
                "mở BEDIT để tự quyết.",
                AutoFixable: false));
        }

        return new DocumentIntegrityReport(
            dangling, duplicateIds, missingLayer, missingLevel,
            missingBlockInserts, missingBlockInsertsInBlocks, issues);
    }

    /// <summary>
    /// Dòng chẩn đoán gọn, theo thứ tự loại.
    ///
    /// <para>"Danh sách cụ thể (mã ID)": trước đây trang
    /// Chẩn đoán chỉ đếm số lượng, nên câu trả lời cho "lỗi ở đâu" luôn là "tự đi
    /// tìm" — đúng cách làm văn bản này chê là phi kinh tế.</para>
    /// </summary>
    public IReadOnlyList<string> DescribeLines(int maxPerKind = 5)
    {
        var lines = new List<string>();
        // GroupBy keeps kinds in the order they were first added, so the output follows the order
        // used in Analyze.
        foreach (var kindGroup in Issues.GroupBy(i => i.Kind))
        {
            var sameKind = kindGroup.ToList();
            foreach (var issue in sameKind.Take(maxPerKind))
                lines.Add(issue.Message);
            // With maxPerKind = 5 and 8 issues of one kind, five messages are shown, then "… và 3
            // mục cùng loại nữa."
            if (sameKind.Count > maxPerKind)
                lines.Add($"… và {sameKind.Count - maxPerKind} mục cùng loại nữa.");
        }
        return lines;
    }
}
