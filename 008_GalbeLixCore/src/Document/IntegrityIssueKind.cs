namespace GalbeLix.Core.Document;

/// <summary>Loại lỗi toàn vẹn mà <see cref="DocumentIntegrityReport"/> báo, theo thứ tự báo.</summary>
public enum IntegrityIssueKind
{
    DanglingReference,
    DuplicateId,
    MissingLayer,
    MissingLevel,
    MissingBlockDefinition,
    KhoiDongKhaiSai,
}
