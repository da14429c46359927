namespace GalbeLix.Core.Assist;

/// <summary>Loại câu đáp của trợ lý (<see cref="AssistReply.Kind"/>).</summary>
public enum AssistReplyKind
{
    /// <summary>Một khối dòng lệnh để người dùng duyệt rồi chạy.</summary>
    Script,
    /// <summary>Hỏi lại, kèm gợi ý.</summary>
    Question,
    /// <summary>Trả lời bằng lời.</summary>
    Answer,

    /// <summary>Tên khác của <see cref="Question"/> mà panel trợ lý dùng.</summary>
    Ambiguous = Question,
    /// <summary>Tên khác của <see cref="Answer"/> mà panel trợ lý dùng.</summary>
    Message = Answer,
}
