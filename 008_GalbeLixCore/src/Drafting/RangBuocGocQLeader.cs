namespace GalbeLix.Core.Drafting;

/// <summary>Ràng buộc góc đoạn dẫn QLEADER, theo thứ tự ô chọn của hộp thoại.</summary>
public enum RangBuocGocQLeader
{
    Tu,
    NamNgang,
    Do90,
    Do45,
    Do30,
    Do15,
}
