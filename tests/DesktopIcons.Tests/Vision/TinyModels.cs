using DesktopIcons.Vision;
using Google.Protobuf;
using Onnx;
using Dim = Onnx.TensorShapeProto.Types.Dimension;

namespace DesktopIcons.Tests.Vision;

/// <summary>Tiny ONNX models that meet the contracts the vision classes expect, written where a
/// <see cref="ModelStore"/> looks for the catalogue's files.</summary>
static class TinyModels
{
    /// <summary>[1,3,H,W] to [1,H,W]: the channel mean, so brighter reads as nearer.</summary>
    public static void Depth(ModelStore store) => Save(store, ModelCatalog.Depth, 0, Graph(
        [Tensor("pixel_values", 1, 3, "h", "w")], [Tensor("predicted_depth", 1, "h", "w")],
        Node("ReduceMean", ["pixel_values"], "predicted_depth", Ints("axes", 1), Int("keepdims", 0))));

    /// <summary>The padded [1,3,1024,1024] encoder, or the one taking a raw [h,w,3] image; both give
    /// a [1,3,h/64,w/64] embedding. The decoder's masks are all positive, scored by the labels' mean.</summary>
    public static void Sam(ModelStore store, bool rawImage = false, bool withLabels = true)
    {
        Save(store, ModelCatalog.MobileSam, 0, rawImage
            ? Graph([Tensor("input_image", "h", "w", 3)], [Tensor("image_embeddings", 1, 3, "eh", "ew")],
                Node("Transpose", ["input_image"], "chw", Ints("perm", 2, 0, 1)),
                Node("Unsqueeze", ["chw"], "nchw", Ints("axes", 0)),
                Pool("nchw"))
            : Graph([Tensor("images", 1, 3, 1024, 1024)], [Tensor("image_embeddings", 1, 3, 16, 16)], Pool("images")));
        Save(store, ModelCatalog.MobileSam, 1, Graph(
            [Tensor("image_embeddings", 1, 3, "eh", "ew"), Tensor("point_coords", 1, "n", 2), .. withLabels ? [Tensor("point_labels", 1, "n")] : Array.Empty<ValueInfoProto>()],
            [Tensor("masks", 1, 1, "eh", "ew"), Tensor("iou_predictions", 1, "m")],
            Node("ReduceMean", ["image_embeddings"], "mean", Ints("axes", 1), Int("keepdims", 1)),
            Node("Exp", ["mean"], "masks"),
            Node("ReduceMean", [withLabels ? "point_labels" : "point_coords"], "iou_predictions", Ints("axes", withLabels ? 1 : 2), Int("keepdims", withLabels ? 1 : 0))));
    }

    /// <summary>A file of the pinned size that is no model at all.</summary>
    public static void Broken(ModelStore store, ModelInfo model, int file)
    {
        var path = store.PathOf(model, model.Files[file]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var f = File.Create(path);
        f.SetLength(model.Files[file].Size);
    }

    static NodeProto Pool(string input) => Node("AveragePool", [input], "image_embeddings", Ints("kernel_shape", 64, 64), Ints("strides", 64, 64));

    static GraphProto Graph(ValueInfoProto[] inputs, ValueInfoProto[] outputs, params NodeProto[] nodes)
        => new() { Name = "tiny", Input = { inputs }, Output = { outputs }, Node = { nodes } };

    static NodeProto Node(string op, string[] inputs, string output, params AttributeProto[] attributes)
        => new() { OpType = op, Input = { inputs }, Output = { output }, Attribute = { attributes } };

    static AttributeProto Ints(string name, params long[] values) => new() { Name = name, Type = AttributeProto.Types.AttributeType.Ints, Ints = { values } };
    static AttributeProto Int(string name, long value) => new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    /// <summary>A float tensor; a string dimension is symbolic.</summary>
    static ValueInfoProto Tensor(string name, params object[] dims) => new()
    {
        Name = name,
        Type = new TypeProto
        {
            TensorType = new TypeProto.Types.Tensor
            {
                ElemType = (int)TensorProto.Types.DataType.Float,
                Shape = new TensorShapeProto { Dim = { dims.Select(d => d is string p ? new Dim { DimParam = p } : new Dim { DimValue = (int)d }) } },
            },
        },
    };

    /// <summary>IsInstalled goes by the pinned size, so the model is padded to it with a doc_string
    /// (field 6) of zeros, left as the file's sparse tail.</summary>
    static void Save(ModelStore store, ModelInfo model, int file, GraphProto graph)
    {
        var bytes = new ModelProto { IrVersion = 7, Graph = graph, OpsetImport = { new OperatorSetIdProto { Version = 11 } } }.ToByteArray();
        var size = model.Files[file].Size;
        var path = store.PathOf(model, model.Files[file]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var length = size - bytes.Length - 1 - 4;       // a four-byte varint covers every pinned size
        using var f = File.Create(path);
        f.Write(bytes);
        f.WriteByte(0x32);
        for (var i = 0; i < 4; i++) f.WriteByte((byte)(((length >> (7 * i)) & 0x7F) | (i < 3 ? 0x80L : 0)));
        f.SetLength(size);
    }

    /// <summary>A folder under the temp directory, removed with everything in it.</summary>
    public sealed class Scratch : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("deskicons-vision-").FullName;
        public void Dispose() => Directory.Delete(Path, recursive: true);
    }
}
