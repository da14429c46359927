using GalbeLix.Core.Document;

namespace GalbeLix.Core.ScriptCad;

/// <summary>Một lời gọi <see cref="HamCadNgoai"/>: phiên, bản vẽ, đối số theo vị trí và đối số có tên (":khoá").</summary>
public sealed class LoiGoiHamCad
{
    public required HamKichBan Phien { get; init; }

    public required ProjectDocument TaiLieu { get; init; }

    public IReadOnlyList<DoiSoHamCad> TheoViTri { get; init; } = [];

    public IReadOnlyDictionary<string, DoiSoHamCad> TuKhoa { get; init; } = new Dictionary<string, DoiSoHamCad>();
}
