namespace GalbeLix.Core.Standards;

/// <summary>Cơ sở ghép cặp thực thể khi so hai bản vẽ: không ghép được, theo mã định danh, theo hình học.</summary>
public enum MatchBasis
{
    None,
    Identity,
    Geometry,
}
