namespace GalbeLix.Core.Document;

/// <summary>Số 0 thừa cuối của góc: theo kích thước dài, giữ, hoặc bỏ.</summary>
public enum DimAngularZeroSuppression
{
    FollowLinear,
    Keep,
    Suppress,

    Inherit = FollowLinear,
    ShowAll = Keep,
    SuppressAll = Suppress,
}
