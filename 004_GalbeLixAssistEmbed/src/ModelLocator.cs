namespace GalbeLix.Assist.Embed;

/// <summary>
/// Tìm hai tệp của mô hình nhúng: bộ mã hoá E5 (ONNX) và mô hình SentencePiece của tokenizer.
/// Thư mục trong biến môi trường <see cref="DirectoryVariable"/> thắng; không có thì thư mục
/// <c>models/e5</c> cạnh tệp chạy. Không tải gì về: thiếu một trong hai tệp thì trả null.
/// </summary>
public static class ModelLocator
{
    public const string DirectoryVariable = "ZALLETIA_EMBED_MODEL";
    public const string OnnxFileName = "model.onnx";
    public const string TokenizerFileName = "sentencepiece.bpe.model";

    public static EmbedModelPaths? Locate()
    {
        var overridden = Environment.GetEnvironmentVariable(DirectoryVariable);
        var dir = string.IsNullOrWhiteSpace(overridden)
            ? Path.Combine(AppContext.BaseDirectory, "models", "e5")
            : overridden.Trim();
        var onnx = Path.Combine(dir, OnnxFileName);
        var tokenizer = Path.Combine(dir, TokenizerFileName);
        return File.Exists(onnx) && File.Exists(tokenizer) ? new EmbedModelPaths(onnx, tokenizer) : null;
    }
}
