using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Contracts;

public class ContractRulesTests
{
    [Theory]
    [InlineData(1, 1, 1, 1, SyncCompatibility.Compatible)]
    [InlineData(2, 1, 1, 1, SyncCompatibility.ClientNewer)]
    [InlineData(1, 1, 2, 1, SyncCompatibility.ServerNewer)]
    [InlineData(2, 1, 1, 2, SyncCompatibility.ServerNewer)]
    public void Sync_compatibility_needs_an_exact_match(int clientSchema, int clientProtocol,
        int serverSchema, int serverProtocol, SyncCompatibility expected)
    {
        var client = new SyncVersionInfo("1.0", clientSchema, clientProtocol);
        var server = new SyncVersionInfo("1.0", serverSchema, serverProtocol);
        // Protocol decides first: in the last row the client has the newer schema but the older
        // protocol, and still gets ServerNewer.
        Assert.Equal(expected, SyncCompatibilityCheck.Evaluate(client, server));
    }

    [Fact]
    public void File_annotations_round_trip_and_bad_json_decodes_empty()
    {
        var shapes = new[] { new FileAnnotation("rect", 1, 2, 3, 4, "caries") };
        var back = FileAnnotationCodec.Decode(FileAnnotationCodec.Encode(shapes));
        Assert.Equal(shapes, back);
        // Encoding no shapes gives null rather than an empty array.
        Assert.Null(FileAnnotationCodec.Encode([]));
        // Malformed JSON and a literal null both decode to an empty list rather than throwing.
        Assert.Empty(FileAnnotationCodec.Decode("{not json"));
        Assert.Empty(FileAnnotationCodec.Decode("null"));
    }

    [Theory]
    [InlineData("xray.PNG", true)]
    [InlineData("photo.jpeg", true)]
    [InlineData("scan.TIF", false)]
    [InlineData("noextension", false)]
    [InlineData(null, false)]
    public void Only_listed_image_formats_preview_inline(string? name, bool expected)
    {
        // The extension check ignores case; TIF is not on the list, and a null name is refused.
        Assert.Equal(expected, ImageFormatGate.CanPreviewInline(name));
    }
}
