namespace GalbeLix.Core.Document;

/// <summary>Một lỗi toàn vẹn: loại, câu báo (đối tượng nào, hậu quả gì) và có tự sửa được không.</summary>
public sealed record IntegrityIssue(IntegrityIssueKind Kind, string Message, bool AutoFixable);
