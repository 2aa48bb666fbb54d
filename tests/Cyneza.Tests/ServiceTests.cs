using System.Drawing;
using System.Drawing.Imaging;
using Cyneza.Common;

namespace Cyneza.Tests;

public class ServiceTests
{
    /// <summary>
    /// Signs in over a separate HttpClient and returns the first Set-Cookie header cut at its first
    /// ';'. That leaves only name=value, without attributes such as path or expiry.
    /// </summary>
    private static string SignInCookie()
    {
        using var http = new HttpClient();
        var body = new StringContent($"{{\"email\":\"{ServiceStandIn.Email}\",\"password\":\"{ServiceStandIn.Password}\"}}", System.Text.Encoding.UTF8, "application/json");
        var resp = http.PostAsync(ServiceStandIn.BaseUrl + "/api/auth/sign-in/email", body).Result;
        return resp.Headers.GetValues("Set-Cookie").First().Split(';')[0];
    }

    /// <summary>
    /// Returns a 32x24 orange JPEG as Base64; the extractor test later expects the saved image to
    /// be 32 wide.
    /// </summary>
    private static string ViewportBase64()
    {
        using var bmp = new Bitmap(32, 24);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Orange);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return Convert.ToBase64String(ms.ToArray());
    }

    [Fact]
    public async Task ExecuteAsync_ReturnsBody()
    {
        var (ok, body, status, error) = await CynezaApi.ExecuteAsync(
            ServiceStandIn.ExecuteUrl(ServiceStandIn.ModelWorkflowId), ServiceStandIn.ModelWorkflowKey, "{\"input\":\"box 2 3 4\"}");
        Assert.True(ok, error);
        Assert.Equal(200, status);
        // The model workflow's answer echoes the prompt text.
        Assert.Contains("box 2 3 4", body);
    }

    [Fact]
    public async Task ExecuteAsync_WrongKeyAndUnreachable()
    {
        var wrong = await CynezaApi.ExecuteAsync(ServiceStandIn.ExecuteUrl(ServiceStandIn.ImageWorkflowId), "wrong", "{}");
        Assert.False(wrong.success);
        Assert.Equal(401, wrong.statusCode);
        // A wrong key gets status 401, and the error text is prefixed with "HTTP 401: ".
        Assert.StartsWith("HTTP 401: ", wrong.errorMessage);

        // Port 1 on loopback is expected to have no listener, so no response arrives and the
        // status stays 0.
        var down = await CynezaApi.ExecuteAsync("http://127.0.0.1:1/api/workflows/x/execute", "k", "{}");
        Assert.False(down.success);
        Assert.Equal(0, down.statusCode);
    }

    [Fact]
    public async Task UploadFileAsync_NeedsSessionAndServesBytes()
    {
        var path = Path.Combine(Path.GetTempPath(), $"cyneza_up_{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, "uploaded text");
        try
        {
            CynezaApi.ClearSessionCookies();
            Assert.Null(await CynezaApi.UploadFileAsync(ServiceStandIn.BaseUrl, path, "text/plain"));
            Assert.DoesNotContain(CynezaServer.Program.Files.Keys.ToList(), k => k.EndsWith("/" + Path.GetFileName(path)));

            CynezaApi.SetSessionCookies(new[] { SignInCookie() });
            var url = await CynezaApi.UploadFileAsync(ServiceStandIn.BaseUrl, path, "text/plain", ServiceStandIn.ImageWorkflowId);
            Assert.NotNull(url);
            // The returned URL serves exactly the bytes of the local file.
            Assert.Equal(File.ReadAllBytes(path), await CynezaApi.HttpClient.GetByteArrayAsync(url));
        }
        finally
        {
            CynezaApi.ClearSessionCookies();
            File.Delete(path);
        }
    }

    [Fact]
    public async Task UploadViewportsAsync_UrlOrDataUriFallback()
    {
        var shots = new List<(string, string)> { ("Top", ViewportBase64()) };
        try
        {
            CynezaApi.SetSessionCookies(new[] { SignInCookie() });
            // With a session the shot is uploaded: the URL lies under BaseUrl/files/, and files
            // holds one entry, named viewport_Top.jpg, with that URL.
            var (files, url) = await CynezaViewportUploadHelper.UploadViewportsAsync(shots, ServiceStandIn.BaseUrl, ServiceStandIn.ImageWorkflowId);
            Assert.StartsWith(ServiceStandIn.BaseUrl + "/files/", url);
            Assert.Equal(url, files.Single()["url"]);
            Assert.Equal("viewport_Top.jpg", files[0]["name"]);

            CynezaApi.ClearSessionCookies();
            (files, url) = await CynezaViewportUploadHelper.UploadViewportsAsync(shots, ServiceStandIn.BaseUrl, ServiceStandIn.ImageWorkflowId);
            // Without a session the helper falls back to a data URI built from the same Base64
            // JPEG.
            Assert.Equal("data:image/jpeg;base64," + shots[0].Item2, url);
            Assert.Equal(url, files.Single()["url"]);
        }
        finally
        {
            CynezaApi.ClearSessionCookies();
        }
    }

    [Fact]
    public async Task Extract_DownloadsImageUrlOfExecuteAnswer()
    {
        var body = "{\"input\":\"dusk\",\"viewport\":\"data:image/jpeg;base64," + ViewportBase64() + "\"}";
        var (ok, answer, _, error) = await CynezaApi.ExecuteAsync(
            ServiceStandIn.ExecuteUrl(ServiceStandIn.ImageWorkflowId), ServiceStandIn.ImageWorkflowKey, body);
        Assert.True(ok, error);

        var dir = Path.Combine(Path.GetTempPath(), $"cyneza_ext_{Guid.NewGuid():N}");
        try
        {
            var ext = CynezaResultExtractor.Extract(answer, null, dir);
            var saved = Assert.Single(ext.ImagePaths);
            // Images from the answer are saved as PNG under a CynezaOutput path inside the given
            // folder.
            Assert.StartsWith(Path.Combine(dir, "CynezaOutput"), saved);
            Assert.Equal(".png", Path.GetExtension(saved));
            using var bmp = new Bitmap(saved);
            // A width of 32 matches the viewport that was sent in the request.
            Assert.Equal(32, bmp.Width);
            Assert.Contains("dusk", ext.Text);
        }
        finally
        {
            // Deletes the output folder and everything in it, but only if the extractor created
            // it.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
