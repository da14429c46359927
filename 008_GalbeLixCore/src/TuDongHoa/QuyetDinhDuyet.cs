namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Outcome of a user's review of an automated script; HetGio covers a review that ends without a
/// user decision. DuyetSan is a script passed without a card because the session is trusted; Dong
/// is a yes to a confirmation question.
/// </summary>
public enum QuyetDinhDuyet { ChapNhan, TuChoi, HetGio, DuyetSan, Dong }
