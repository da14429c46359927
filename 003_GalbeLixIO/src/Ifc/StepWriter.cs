using System.Globalization;
using System.Text;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// Ghi tệp STEP Part 21 (ISO 10303-21): mỗi <see cref="Add"/> là một dòng <c>#id=TYPE(...);</c>
/// theo thứ tự ghi; <see cref="BuildFile"/> ghép HEADER + DATA. Các hàm tĩnh dựng giá trị thuộc tính.
/// </summary>
public sealed class StepWriter
{
    private readonly StringBuilder _data = new();

    /// <summary>Số thực thể đã ghi.</summary>
    public int Count { get; private set; }

    /// <summary>Ghi một thực thể, trả về tham chiếu <c>#id</c> của nó.</summary>
    public StepRef Add(string type, params string[] attrs)
    {
        var id = ++Count;
        _data.Append('#').Append(id.ToString(CultureInfo.InvariantCulture)).Append('=').Append(type)
             .Append('(').Append(string.Join(",", attrs)).Append(");\n");
        return new StepRef(id);
    }

    /// <summary>Tệp hoàn chỉnh: HEADER (FILE_DESCRIPTION, FILE_NAME, FILE_SCHEMA) rồi DATA.</summary>
    public string BuildFile(string schema, string fileName, string viewDefinition, string author,
        string organisation, string preprocessor, string originatingSystem, DateTime stamp)
    {
        var sb = new StringBuilder();
        sb.Append("ISO-10303-21;\nHEADER;\n");
        sb.Append("FILE_DESCRIPTION((").Append(Str(viewDefinition)).Append("),'2;1');\n");
        sb.Append("FILE_NAME(").Append(Str(fileName)).Append(',')
          .Append(Str(stamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture))).Append(',')
          .Append(List(Str(author))).Append(',').Append(List(Str(organisation))).Append(',')
          .Append(Str(preprocessor)).Append(',').Append(Str(originatingSystem)).Append(",'');\n");
        sb.Append("FILE_SCHEMA((").Append(Str(schema)).Append("));\nENDSEC;\nDATA;\n");
        sb.Append(_data);
        sb.Append("ENDSEC;\nEND-ISO-10303-21;\n");
        return sb.ToString();
    }

    /// <summary>Chuỗi STEP: <c>'</c> và <c>\</c> nhân đôi, ký tự ngoài ASCII in được mã <c>\X2\hhhh\X0\</c>.</summary>
    public static string Str(string s)
    {
        var sb = new StringBuilder("'");
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\'') sb.Append("''");
            else if (c == '\\') sb.Append("\\\\");
            else if (c >= 0x20 && c <= 0x7E) sb.Append(c);
            else
            {
                sb.Append("\\X2\\");
                while (i < s.Length && (s[i] < 0x20 || s[i] > 0x7E)) sb.Append(((int)s[i++]).ToString("X4"));
                sb.Append("\\X0\\");
                i--;
            }
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>Số thực STEP: luôn có dấu chấm thập phân (<c>1.</c>, <c>0.5</c>, <c>1.E-05</c>).</summary>
    public static string Num(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        var s = v.ToString("R", CultureInfo.InvariantCulture);
        if (s.Contains('E'))
        {
            int e = s.IndexOf('E');
            var mant = s[..e];
            return (mant.Contains('.') ? mant : mant + ".") + s[e..];
        }
        return s.Contains('.') ? s : s + ".";
    }

    public static string Int(long v) => v.ToString(CultureInfo.InvariantCulture);

    public static string Enum(string name) => "." + name + ".";

    public static string Bool(bool v) => v ? ".T." : ".F.";

    public static string List(params string[] items) => "(" + string.Join(",", items) + ")";

    public static string List(IEnumerable<StepRef> refs) => "(" + string.Join(",", refs) + ")";

    /// <summary>Giá trị có kiểu, ví dụ <c>IFCTEXT('...')</c>.</summary>
    public static string Typed(string type, string value) => type + "(" + value + ")";
}
