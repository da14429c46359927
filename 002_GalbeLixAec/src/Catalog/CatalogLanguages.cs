/*
 * Holds the fixed list of languages offered for the text catalogue, each with a culture-style
 * code, an English name and a native name, and maps any incoming code onto one of them.
 * IsSupported and NormalizeCode both match codes case-insensitively against All, and NormalizeCode
 * falls back to DefaultCode for anything not listed.
 */
namespace GalbeLix.Aec.Catalog;

/// <summary>
/// 50 ngôn ngữ phổ biến nhất thế giới cho danh mục thư viện bằng chữ
/// (gộp các mã khu vực: pt/pt-BR, zh/zh-Hans). Mã lưu theo CultureInfo
/// (vd "zh-Hans", "pt").
/// </summary>
public static class CatalogLanguages
{
    /// <summary>
    /// The fallback code is also the first entry in All, so NormalizeCode returns a listed language
    /// even when it falls back.
    /// </summary>
    public const string DefaultCode = "en";

    /// <summary>
    /// The list is built once when the class is first used. NormalizeCode takes the first match, so
    /// entry order would only matter if a code were repeated.
    /// </summary>
    public static IReadOnlyList<Lang> All { get; } =
    [
        new Lang("en",      "English",            "English"),
        new Lang("zh-Hans", "Chinese (Simplified)","简体中文"),
        new Lang("hi",      "Hindi",              "हिन्दी"),
        new Lang("es",      "Spanish",            "Español"),
        new Lang("ar",      "Arabic",             "العربية"),
        new Lang("fr",      "French",             "Français"),
        new Lang("bn",      "Bengali",            "বাংলা"),
        new Lang("pt",      "Portuguese",         "Português"),
        new Lang("ru",      "Russian",            "Русский"),
        new Lang("ur",      "Urdu",               "اردو"),
        new Lang("id",      "Indonesian",         "Bahasa Indonesia"),
        new Lang("de",      "German",             "Deutsch"),
        new Lang("ja",      "Japanese",           "日本語"),
        new Lang("sw",      "Swahili",            "Kiswahili"),
        new Lang("mr",      "Marathi",            "मराठी"),
        new Lang("te",      "Telugu",             "తెలుగు"),
        new Lang("tr",      "Turkish",            "Türkçe"),
        new Lang("ta",      "Tamil",              "தமிழ்"),
        new Lang("vi",      "Vietnamese",         "Tiếng Việt"),
        new Lang("ko",      "Korean",             "한국어"),
        new Lang("it",      "Italian",            "Italiano"),
        new Lang("th",      "Thai",               "ไทย"),
        new Lang("pl",      "Polish",             "Polski"),
        new Lang("nl",      "Dutch",              "Nederlands"),
        new Lang("uk",      "Ukrainian",          "Українська"),
        new Lang("fa",      "Persian",            "فارسی"),
        new Lang("he",      "Hebrew",             "עברית"),
        new Lang("el",      "Greek",              "Ελληνικά"),
        new Lang("ro",      "Romanian",           "Română"),
        new Lang("hu",      "Hungarian",          "Magyar"),
        new Lang("cs",      "Czech",              "Čeština"),
        new Lang("sv",      "Swedish",            "Svenska"),
        new Lang("fi",      "Finnish",            "Suomi"),
        new Lang("da",      "Danish",             "Dansk"),
        new Lang("bg",      "Bulgarian",          "Български"),
        new Lang("sr",      "Serbian",            "Српски"),
        new Lang("hr",      "Croatian",           "Hrvatski"),
        new Lang("sk",      "Slovak",             "Slovenčina"),
        new Lang("ms",      "Malay",              "Bahasa Melayu"),
        new Lang("tl",      "Filipino",           "Filipino"),
        new Lang("km",      "Khmer",              "ខ្មែរ"),
        new Lang("lo",      "Lao",                "ລາວ"),
        new Lang("my",      "Burmese",            "မြန်မာ"),
        new Lang("si",      "Sinhala",            "සිංහල"),
        new Lang("ne",      "Nepali",             "नेपाली"),
        new Lang("pa",      "Punjabi",            "ਪੰਜਾਬੀ"),
        new Lang("gu",      "Gujarati",           "ગુજરાતી"),
        new Lang("kn",      "Kannada",            "ಕನ್ನಡ"),
        new Lang("ml",      "Malayalam",          "മലയാളം"),
        new Lang("am",      "Amharic",            "አማርኛ")
    ];

    /// <summary>
    /// Null, empty or whitespace input returns false before the list is searched. Matching is
    /// ordinal and ignores case, so "ZH-HANS" matches "zh-Hans". Only whole codes match, so "pt-BR"
    /// does not match "pt".
    /// </summary>
    public static bool IsSupported(string code) =>
        !string.IsNullOrWhiteSpace(code)
        && All.Any(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the code as stored in All, so "ZH-HANS" becomes "zh-Hans". Anything IsSupported
    /// rejects, such as "pt-BR", "" or null, becomes "en".
    /// </summary>
    public static string NormalizeCode(string code) =>
        IsSupported(code)
            ? All.First(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)).Code
            : DefaultCode;

    /// <summary>
    /// Only Code is used for matching; Name and Native are carried for display.
    /// </summary>
    public sealed record Lang(string Code, string Name, string Native);
}
