using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GalbeLix.Assist.Embed;

/// <summary>
/// The bundled multilingual E5 sentence encoder (384-dim), run locally on ONNX Runtime.
/// </summary>
public sealed class E5Embedder : IDisposable
{
    /// <summary>
    /// Width of each vector. MeanPool reads exactly this many values per token, so the model output
    /// must be at least this wide.
    /// </summary>
    public const int Dimensions = 384;

    /// <summary>Longest id sequence fed to the model, counting &lt;s&gt; and &lt;/s&gt;.</summary>
    private const int MaxTokens = 192;

    /// <summary>
    /// These ids are added as they are by ToModelIds. Only the tokenizer's own ids get the +1
    /// shift.
    /// </summary>
    private const int BosId = 0; // <s>
    private const int EosId = 2; // </s>

    private readonly InferenceSession _session;
    private readonly Microsoft.ML.Tokenizers.Tokenizer _tokenizer;
    private readonly string[] _inputNames;
    private readonly bool _wantsTokenTypeIds;

    /// <summary>Why the last load failed, or null after a successful load.</summary>
    public static string? LastLoadError { get; private set; }

    /// <summary>
    /// The optional token_type_ids input is probed once here, from the inputs the model declares.
    /// </summary>
    private E5Embedder(InferenceSession session, Microsoft.ML.Tokenizers.Tokenizer tokenizer)
    {
        _session = session;
        _tokenizer = tokenizer;
        _inputNames = session.InputMetadata.Keys.ToArray();
        _wantsTokenTypeIds = _inputNames.Contains("token_type_ids");
    }

    /// <summary>Loads the embedder, or returns null when the model or tokenizer is not in place.</summary>
    public static E5Embedder? TryLoad(EmbedModelPaths? paths = null)
        => TryLoadAt(paths ?? ModelLocator.Locate());

    /// <summary>Loads from an explicit pair of paths.</summary>
    public static E5Embedder? TryLoadAt(EmbedModelPaths? paths)
    {
        if (paths is null) { LastLoadError = "không tìm thấy tệp mô hình"; return null; }
        try
        {
            using var stream = File.OpenRead(paths.TokenizerPath);
            // Neither <s> nor </s> is added here, because ToModelIds inserts both itself.
            var tokenizer = Microsoft.ML.Tokenizers.SentencePieceTokenizer.Create(stream, addBeginningOfSentence: false, addEndOfSentence: false);
            var session = new InferenceSession(paths.OnnxPath);
            // This is cleared only on success, so after a failed load the reason stays readable
            // until the next attempt. It is static, so it is shared by every caller.
            LastLoadError = null;
            return new E5Embedder(session, tokenizer);
        }
        catch (Exception error)
        {
            LastLoadError = error.GetType().Name + ": " + error.Message;
            return null;
        }
    }

    /// <summary>L2-normalised embedding of <paramref name="text"/> (query prefix added here, the way E5 was trained).</summary>
    public float[] Embed(string text) => EmbedRaw("query: " + text);

    /// <summary>Same as <see cref="Embed"/>.</summary>
    public float[] EmbedQuery(string text) => Embed(text);

    private float[] EmbedRaw(string text)
    {
        var ids = ToModelIds(text);
        var sequence = ids.Length;

        // This is a batch of one with shape [1, sequence] and no padding, which is why every mask
        // position is 1.
        var inputIds = new DenseTensor<long>(new[] { 1, sequence });
        var mask = new DenseTensor<long>(new[] { 1, sequence });
        for (var i = 0; i < sequence; i++)
        {
            inputIds[0, i] = ids[i];
            mask[0, i] = 1;
        }

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
            NamedOnnxValue.CreateFromTensor("attention_mask", mask),
        };
        if (_wantsTokenTypeIds)
        {
            // This input is sent only when the model declares it. It is left all zero, meaning a
            // single segment.
            inputs.Add(NamedOnnxValue.CreateFromTensor("token_type_ids", new DenseTensor<long>(new[] { 1, sequence })));
        }

        using var results = _session.Run(inputs);
        // The first output is read as the per-token hidden states, shaped [1, sequence,
        // Dimensions].
        var hidden = results.First().AsTensor<float>();
        var pooled = MeanPool(hidden, sequence);
        return Normalize(pooled);
    }

    /// <summary>Wraps the token ids, shifted by one, in &lt;s&gt; … &lt;/s&gt; and keeps the whole within <see cref="MaxTokens"/>.</summary>
    private long[] ToModelIds(string text)
    {
        var raw = _tokenizer.EncodeToIds(text, true, true);
        var capped = new List<long>(Math.Min(raw.Count, MaxTokens) + 2) { BosId };
        foreach (var token in raw)
        {
            // Stopping at MaxTokens - 1 leaves room for </s>. For example, 300 raw tokens give <s>
            // + 190 + </s> = 192 ids.
            if (capped.Count >= MaxTokens - 1) break;
            capped.Add(token + 1);
        }
        capped.Add(EosId);
        return capped.ToArray();
    }

    /// <summary>Plain mean of the token vectors.</summary>
    private static float[] MeanPool(Tensor<float> hidden, int length)
    {
        var vector = new float[Dimensions];
        // No mask is applied here. That matches EmbedRaw, which never pads, so every position is a
        // real token.
        for (var token = 0; token < length; token++)
        {
            for (var d = 0; d < Dimensions; d++)
            {
                vector[d] += hidden[0, token, d];
            }
        }
        for (var d = 0; d < Dimensions; d++)
        {
            vector[d] /= length;
        }
        return vector;
    }

    private static float[] Normalize(float[] vector)
    {
        double sum = 0;
        foreach (var value in vector)
        {
            sum += (double)value * value;
        }
        var magnitude = Math.Sqrt(sum);
        // A zero vector is returned unchanged rather than divided by zero. Its similarity to
        // anything is then 0.
        if (magnitude < 1e-12)
        {
            return vector;
        }
        for (var d = 0; d < vector.Length; d++)
        {
            vector[d] = (float)(vector[d] / magnitude);
        }
        return vector;
    }

    /// <summary>Cosine similarity of two L2-normalised vectors — a dot product.</summary>
    public static double Similarity(float[] a, float[] b)
    {
        double sum = 0;
        // When the lengths differ, only the shared prefix is compared.
        var n = Math.Min(a.Length, b.Length);
        for (var i = 0; i < n; i++)
        {
            sum += (double)a[i] * b[i];
        }
        return sum;
    }

    public void Dispose()
    {
        _session.Dispose();
    }
}
