/*
 * Calls the Cyneza.Common helpers directly, without the editor: viewport capture by name,
 * extraction of text, prompt and images from result JSON into saved files, raster decoding,
 * filling empty image fields in nested request bodies, file-to-data-URI entries, and API error
 * text. PngBase64 makes small solid-colour PNGs, so decoded pixels can be compared with a known
 * colour.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using Cyneza.Common;

namespace Cyneza.Tests;

public class CommonTests
{
    /// <summary>
    /// A 4 by 3 image, so a swapped width and height would show in the size checks.
    /// </summary>
    private static string PngBase64(Color color)
    {
        using var bmp = new Bitmap(4, 3);
        using (var g = Graphics.FromImage(bmp)) g.Clear(color);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    [Fact]
    public void CaptureViewports_ByNameListAllActiveAndNone()
    {
        // "none" and an unknown name both give an empty list, an empty name falls back to
        // Perspective alone, and "all" gives four shots.
        Assert.Empty(CynezaViewportCapture.CaptureViewports("none"));
        Assert.Equal(new[] { "Perspective" }, CynezaViewportCapture.CaptureViewports("", 64, 48).Select(s => s.Name));
        Assert.Equal(4, CynezaViewportCapture.CaptureViewports("all", 64, 48).Count);
        Assert.Empty(CynezaViewportCapture.CaptureViewports("Nowhere"));

        // Names are split on commas and matched regardless of case, so "right" comes back as
        // "Right", in the order given.
        var shots = CynezaViewportCapture.CaptureViewports("Front, right", 80, 60);
        Assert.Equal(new[] { "Front", "Right" }, shots.Select(s => s.Name));
        var bytes = Convert.FromBase64String(shots[1].Base64);
        // The leading two bytes pin the encoding; decoding then confirms the requested 80 by 60
        // size.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
        using var bmp = new Bitmap(new MemoryStream(bytes));
        Assert.Equal(new Size(80, 60), bmp.Size);
    }

    [Fact]
    public void Extract_SavesDataUriAndBase64ImagesAndPicksFirstTextAndRootPrompt()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cyneza-test-" + Guid.NewGuid().ToString("N"));
        using var jpg = new Bitmap(5, 5);
        using var ms = new MemoryStream();
        jpg.Save(ms, ImageFormat.Jpeg);
        // One image as a data URI and one as bare base64 inside an images array, so both forms
        // must end up as files.
        var json = JsonSerializer.Serialize(new
        {
            output = new
            {
                text = "Here is your cube",
                image = "data:image/png;base64," + PngBase64(Color.Red),
                images = new[] { new { image = Convert.ToBase64String(ms.ToArray()) } }
            },
            prompt = "a red cube"
        });

        // Without a path, the extractor finds the text, the root prompt and both images; a path
        // that resolves to nothing gives no images.
        var result = CynezaResultExtractor.Extract(json, null, dir);

        Assert.Equal("Here is your cube", result.Text);
        Assert.Equal("a red cube", result.Prompt);
        Assert.Equal(2, result.ImagePaths.Count);
        Assert.All(result.ImagePaths, p => Assert.StartsWith(dir, p));
        using var first = new Bitmap(result.ImagePath!);
        Assert.Equal(Color.Red.ToArgb(), first.GetPixel(1, 1).ToArgb());
        Assert.Empty(CynezaResultExtractor.Extract(json, "output.missing", dir).ImagePaths);
    }

    [Fact]
    public void DecodeRasterBytesToBitmap_Png()
    {
        using var bmp = CynezaResultExtractor.DecodeRasterBytesToBitmap(Convert.FromBase64String(PngBase64(Color.Blue)));
        Assert.NotNull(bmp);
        Assert.Equal(new Size(4, 3), bmp!.Size);
        Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(2, 2).ToArgb());
    }

    [Fact]
    public void ApplyViewportImageAliasesDeep_FillsEmptyKeepsGivenAndFillsNestedJson()
    {
        // Mixes plain strings with a JsonElement, so the deep pass has to turn the nested JSON
        // into a dictionary and fill its null entry too.
        var body = new Dictionary<string, object>
        {
            ["image"] = "",
            ["referenceImage"] = "data:given",
            ["input"] = JsonSerializer.Deserialize<JsonElement>("{\"start_image\":null,\"prompt\":\"p\"}")
        };

        CynezaViewportRequestHelper.ApplyViewportImageAliasesDeep(body, "data:viewport");

        Assert.Equal("data:viewport", body["image"]);
        Assert.Equal("data:given", body["referenceImage"]);
        var input = Assert.IsAssignableFrom<IDictionary<string, object?>>(body["input"]);
        Assert.Equal("data:viewport", input["start_image"]);
        Assert.Equal("p", input["prompt"]?.ToString());
    }

    [Fact]
    public void CreateFileEntryFromPath_RealFileAndMissingPath()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(path, new byte[] { 1, 2, 3 });

        var entry = CynezaFileHelper.CreateFileEntryFromPath(path)!;

        // Bytes 01 02 03 encode as AQID in base64, and the .png extension gives the image/png
        // type.
        Assert.Equal("data:image/png;base64,AQID", entry["url"]);
        Assert.Equal(3, entry["size"]);
        Assert.Null(CynezaFileHelper.CreateFileEntryFromPath(path + ".missing"));
    }

    /// <summary>
    /// An error field, a message field, raw text, and an empty body that leaves only the status
    /// code.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"bad key\"}", "HTTP 401: bad key")]
    [InlineData("{\"message\":\"no access\"}", "HTTP 401: no access")]
    [InlineData("Unauthorized", "HTTP 401: Unauthorized")]
    [InlineData("", "HTTP 401")]
    public void TryGetApiErrorMessage(string body, string expected)
    {
        Assert.Equal(expected, CynezaApi.TryGetApiErrorMessage(body, 401));
    }
}
