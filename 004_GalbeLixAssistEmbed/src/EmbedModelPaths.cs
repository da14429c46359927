/*
 * Pairs the ONNX model path with its tokenizer path.
 */
namespace GalbeLix.Assist.Embed;

public sealed record EmbedModelPaths(string OnnxPath, string TokenizerPath);
