namespace GalbeLix.Core.Assist;

/// <summary>Một khái niệm nhận ra trong câu gõ: mã khái niệm, vị trí, độ dài và dạng chữ đã khớp.</summary>
public readonly record struct ConceptHit(string ConceptId, int Index, int Length, string MatchedForm);
