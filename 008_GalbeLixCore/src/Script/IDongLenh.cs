namespace GalbeLix.Core.Script;

/// <summary>Nơi nhận các dòng kịch bản «ghi» ra (dòng lệnh của ứng dụng, hoặc bộ nhớ).</summary>
public interface IDongLenh
{
    /// <summary>Nhận một dòng.</summary>
    void Ghi(string dong);
}
