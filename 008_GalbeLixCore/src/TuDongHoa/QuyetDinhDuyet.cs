namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Outcome of a user's review of an automated script; HetGio covers a review that ends without a
/// user decision.
/// </summary>
public enum QuyetDinhDuyet { ChapNhan, TuChoi, HetGio }
