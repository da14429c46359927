using System.Text;
using GalbeLix.Assist.Embed;
using GalbeLix.Core.Assist;

namespace GalbeLix.Tests.Embed;

/// <summary>
/// Tầng nhúng nạp qua ModelLocator (biến ZALLETIA_EMBED_MODEL). Không có gói nào chở mô hình E5,
/// nên bài thử tự viết một mô hình ONNX nhỏ (Gather trên bảng nhúng) và một mô hình SentencePiece
/// nhỏ, rồi chạy đúng mã nạp và nhúng thật.
/// </summary>
public class EmbedTierTests
{
    [Fact]
    public void Khong_co_mo_hinh_thi_tro_ly_van_dap_bang_tang_luat()
    {
        Environment.SetEnvironmentVariable(ModelLocator.DirectoryVariable, null);

        Assert.Null(EmbedInterpreter.TryCreate(null));

        var reply = AssistPipeline.Default().Interpret(AssistRequest.Of("vẽ tường dài 5m"));
        Assert.Equal(AssistReplyKind.Script, reply.Kind);
        Assert.StartsWith("rule", reply.Source);
    }

    [Fact]
    public void Co_mo_hinh_thi_cau_roi_vao_y_gan_nhat()
    {
        var dir = Path.Combine(Path.GetTempPath(), "galbelix-e5-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Mỗi từ khoá một trục: câu gần ý nào là do các từ khoá nó chung với mẫu của ý đó.
        string[][] concepts =
        [
            ["▁wall", "▁walls", "▁tường"], ["▁circle", "▁tròn"], ["▁delete", "▁remove", "▁xoá"],
            ["▁room", "▁phòng"], ["▁line", "▁thẳng", "▁nét"], ["▁long", "▁dài", "▁length"],
        ];
        var pieces = concepts.SelectMany(c => c).ToArray();
        File.WriteAllBytes(Path.Combine(dir, ModelLocator.TokenizerFileName), SentencePieceModel(pieces));
        // Id mô hình = id của tokenizer + 1 (0..3 là <s>, <pad>, </s>, <unk>): hàng 4 + i là từ i.
        var rows = new float[4 + pieces.Length, E5Embedder.Dimensions];
        for (var c = 0; c < concepts.Length; c++)
            foreach (var piece in concepts[c]) rows[4 + Array.IndexOf(pieces, piece), c] = 1;
        File.WriteAllBytes(Path.Combine(dir, ModelLocator.OnnxFileName), GatherModel(rows));
        Environment.SetEnvironmentVariable(ModelLocator.DirectoryVariable, dir);
        try
        {
            var tier = EmbedInterpreter.TryCreate(null);
            Assert.NotNull(tier);

            var reply = tier.TryInterpret(AssistRequest.Of("please build a wall 6m long"));
            Assert.NotNull(reply);
            Assert.Equal("embed:" + IntentTemplateBank.WallLength, reply.Source);
            Assert.Contains("@6000<0", reply.Script!.Lines);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ModelLocator.DirectoryVariable, null);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>Unigram SentencePiece: &lt;unk&gt; &lt;s&gt; &lt;/s&gt; rồi các từ đã cho (sentencepiece_model.proto).</summary>
    private static byte[] SentencePieceModel(string[] words)
    {
        var model = new Proto();
        foreach (var (piece, type) in new[] { ("<unk>", 2), ("<s>", 3), ("</s>", 3) }.Concat(words.Select(w => (w, 1))))
            model.Message(1, new Proto().Text(1, piece).Float(2, type == 1 ? -1f : 0f).Varint(3, type));
        model.Message(2, new Proto().Varint(3, 1).Varint(4, 3 + words.Length)
            .Varint(40, 0).Varint(41, 1).Varint(42, 2).Varint(43, unchecked((ulong)-1L)));
        model.Message(3, new Proto().Text(1, "identity").Varint(3, 1).Varint(4, 1).Varint(5, 1));
        return model.ToArray();
    }

    /// <summary>ONNX: last_hidden_state[1,seq,384] = Gather(embedding, input_ids); attention_mask chỉ được khai báo.</summary>
    private static byte[] GatherModel(float[,] rows)
    {
        var raw = new byte[rows.Length * 4];
        Buffer.BlockCopy(rows, 0, raw, 0, raw.Length);
        static Proto Value(string name, int elemType, params object[] dims)
        {
            var shape = new Proto();
            foreach (var d in dims)
                shape.Message(1, d is string p ? new Proto().Text(2, p) : new Proto().Varint(1, (ulong)(int)d));
            return new Proto().Text(1, name).Message(2, new Proto().Message(1, new Proto().Varint(1, (ulong)elemType).Message(2, shape)));
        }
        var graph = new Proto()
            .Message(1, new Proto().Text(1, "embedding").Text(1, "input_ids").Text(2, "last_hidden_state").Text(4, "Gather"))
            .Text(2, "e5-thu")
            .Message(5, new Proto().Varint(1, (ulong)rows.GetLength(0)).Varint(1, (ulong)rows.GetLength(1))
                .Varint(2, 1).Text(8, "embedding").Bytes(9, raw))
            .Message(11, Value("input_ids", 7, 1, "seq"))
            .Message(11, Value("attention_mask", 7, 1, "seq"))
            .Message(12, Value("last_hidden_state", 1, 1, "seq", E5Embedder.Dimensions));
        return new Proto().Varint(1, 8).Message(8, new Proto().Text(1, "").Varint(2, 13)).Message(7, graph).ToArray();
    }

    /// <summary>Ghi protobuf tối thiểu: varint, float, chuỗi/bytes và thông điệp con.</summary>
    private sealed class Proto
    {
        private readonly MemoryStream _out = new();

        private void Key(int field, int wire) => Raw((ulong)(field << 3 | wire));

        private void Raw(ulong value)
        {
            for (; value >= 0x80; value >>= 7) _out.WriteByte((byte)(value | 0x80));
            _out.WriteByte((byte)value);
        }

        public Proto Varint(int field, ulong value) { Key(field, 0); Raw(value); return this; }

        public Proto Varint(int field, int value) => Varint(field, unchecked((ulong)(long)value));

        public Proto Float(int field, float value) { Key(field, 5); _out.Write(BitConverter.GetBytes(value)); return this; }

        public Proto Bytes(int field, byte[] value) { Key(field, 2); Raw((ulong)value.Length); _out.Write(value); return this; }

        public Proto Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

        public Proto Message(int field, Proto value) => Bytes(field, value.ToArray());

        public byte[] ToArray() => _out.ToArray();
    }
}
