namespace DesktopIcons.Vision;

/// <summary>
/// Id also names the model's folder under ModelStore.Root, so changing it orphans files already
/// installed.
/// </summary>
public sealed record ModelInfo(string Id, string Name, string License, string Purpose, ModelFile[] Files)
{
    /// <summary>
    /// Sums the pinned sizes, e.g. MobileSAM is 28,157,093 + 16,496,559 = 44,653,652 bytes, the
    /// "~45 MB" in its summary.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);
}

/// <summary>The models we run locally. Every file is pinned by repo, size and hash.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// Depth Anything V2 Small (ViT-S/14 + DPT). We only ever compare the *relative* depth inside
    /// one image, so its relative output is exactly the signal we need.
    /// </summary>
    public static readonly ModelInfo Depth = new(
        Id: "depth-anything-v2-small",
        Name: "Depth Anything V2 Small",
        License: "Apache-2.0",
        Purpose: "Relative depth: tells what is in front (the subject) from the background",
        Files: [new("onnx-community/depth-anything-v2-small", "onnx/model.onnx",
            99_060_839, "afb6a5c28f3b6bf1618c6e43f02073ef9dfdc70e937502d51603e57b0a1df10c")
        ]);

    /// <summary>
    /// MobileSAM ONNX split, ~45 MB total: an image encoder and the multi-mask decoder.
    /// </summary>
    public static readonly ModelInfo MobileSam = new(
        Id: "mobilesam",
        Name: "MobileSAM",
        License: "Apache-2.0 (MobileSAM weights), MIT (ONNX export)",
        Purpose: "Segment-anything: precise outline of the subject from a rough box",
        Files: [new("Acly/MobileSAM", "mobile_sam_image_encoder.onnx",
                28_157_093, "580f5fb648ea1062c0aabc26217aed56921985f03f0cbbd852bba81d760cc749"),
            new("Acly/MobileSAM", "sam_mask_decoder_multi.onnx",
                16_496_559, "8976b90a87ba50a6a72217a5ff994f7d25ce16f2229fcc1ed259e1294c622ffe")
        ]);

    /// <summary>
    /// Florence-2-base via the onnx-community int8 quantisation (MIT). Vision encoder, token
    /// embeddings, encoder, decoder and tokenizer together are ~277 MB.
    /// </summary>
    public static readonly ModelInfo Florence2 = new(
        Id: "florence-2-base",
        Name: "Florence-2-base (int8)",
        License: "MIT",
        Purpose: "Names and locates things in the picture: shelves, desks, people, planets",
        Files:
        [
            new ModelFile("onnx-community/Florence-2-base", "onnx/vision_encoder_quantized.onnx",
                93_788_276, "56351a93ecfb61a0384dc63c130cc5bdeea8de1a85f172e109821c7cc956be5a"),
            new ModelFile("onnx-community/Florence-2-base", "onnx/embed_tokens_quantized.onnx",
                39_390_496, "8818c58a214e53bf7e22c48bb4674c2fa3112b9539c3ce4075a2eac797b1ef74"),
            new ModelFile("onnx-community/Florence-2-base", "onnx/encoder_model_quantized.onnx",
                43_651_493, "a0459867dc116e8e49f53073e368e45c21169d0b0dd7dc350abed06926e0d835"),
            new ModelFile("onnx-community/Florence-2-base", "onnx/decoder_model_merged_quantized.onnx",
                98_177_854, "7ffecf4dd98784308878fd52a7f95ed64f5ed025b4785f6f105450be8fe2be04"),
            new ModelFile("onnx-community/Florence-2-base", "tokenizer.json",
                2_297_961, "d69dcdb2323e124ac4f800cb9863ddccea0d7bb11e16125e8df3bd60f2f8aeac")
        ]);

    /// <summary>
    /// Ids must stay unique ignoring case, since Find returns the first match and each Id is a
    /// folder name.
    /// </summary>
    public static readonly ModelInfo[] All = [Depth, MobileSam, Florence2];
    /// <summary>
    /// Case-insensitive, so "MobileSAM" finds MobileSam; returns null for an unknown id.
    /// </summary>
    public static ModelInfo? Find(string id) => All.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
