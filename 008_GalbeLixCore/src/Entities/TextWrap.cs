using GalbeLix.Core.Text;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Ngắt dòng chữ theo bề rộng khung (MTEXT, chữ đường dẫn): ngắt ở khoảng trắng, từ dài hơn
/// khung thì ngắt theo ký tự. Đo bằng <see cref="TextMetrics.DoBeRong"/>; mỗi đoạn ('\n') ngắt riêng,
/// thụt lề đoạn (<see cref="MTextThutLe"/>) làm hẹp dòng tương ứng.
/// </summary>
public static class TextWrap
{
    /// <summary>Chữ đã ngắt, các dòng nối bằng '\n'; bề rộng ≤ 0 thì giữ nguyên.</summary>
    public static string Wrap(string raw, double widthMm, double height, IReadOnlyList<MTextThutLe>? doan = null)
        => !(widthMm > 0) ? raw ?? "" : string.Join("\n", WrapCoLe(raw, widthMm, height, doan).Select(d => d.Dong));

    /// <summary>Các dòng hiển thị kèm lề trái (mm) của dòng trong đoạn của nó.</summary>
    public static IEnumerable<(string Dong, double Le)> WrapCoLe(string raw, double widthMm, double height,
        IReadOnlyList<MTextThutLe>? doan)
    {
        var cacDoan = (raw ?? "").Split('\n');
        for (int i = 0; i < cacDoan.Length; i++)
        {
            MTextThutLe? thut = doan is not null && i < doan.Count ? doan[i] : null;
            bool dau = true;
            foreach (var dong in NgatDoan(cacDoan[i], widthMm, height, thut))
            {
                double le = thut is { } t ? MTextBoTri.LeDong(t, dau, height) : 0;
                dau = false;
                yield return (dong, le);
            }
        }
    }

    private static IEnumerable<string> NgatDoan(string doan, double widthMm, double height, MTextThutLe? thut)
    {
        if (!(widthMm > 0) || doan.Length == 0) { yield return doan; yield break; }
        double Rong(string s) => TextMetrics.DoBeRong(s, "", height);
        double ChoPhep(bool dau) => Math.Max(height, widthMm - (thut is { } t ? MTextBoTri.LeDong(t, dau, height) : 0));

        const double Eps = 1e-9;
        bool dauDong = true;
        string dong = "";
        foreach (var tu in TachTu(doan))
        {
            if (dong.Length > 0 && Rong((dong + tu).TrimEnd()) > ChoPhep(dauDong) + Eps)
            {
                yield return dong.TrimEnd();
                dauDong = false;
                dong = "";
            }
            dong += dong.Length == 0 && !dauDong ? tu.TrimStart() : tu;
            // Từ dài hơn cả dòng: ngắt theo ký tự.
            while (dong.TrimEnd().Length > 1 && Rong(dong.TrimEnd()) > ChoPhep(dauDong) + Eps)
            {
                int n = dong.Length - 1;
                while (n > 1 && Rong(dong[..n]) > ChoPhep(dauDong) + Eps) n--;
                yield return dong[..n];
                dauDong = false;
                dong = dong[n..];
            }
        }
        yield return dong.TrimEnd();
    }

    /// <summary>Tách thành các từ, mỗi từ mang theo khoảng trắng phía sau nó.</summary>
    private static IEnumerable<string> TachTu(string s)
    {
        int i = 0;
        while (i < s.Length)
        {
            int j = i;
            while (j < s.Length && s[j] != ' ') j++;
            while (j < s.Length && s[j] == ' ') j++;
            yield return s[i..j];
            i = j;
        }
    }
}
