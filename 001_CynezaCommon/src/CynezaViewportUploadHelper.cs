namespace Cyneza.Common;

/// <summary>
/// Shared viewport image upload logic.
/// Uploads base64 viewport images and returns uploaded_files entries + the first URL.
/// </summary>
public static class CynezaViewportUploadHelper
{
    /// <summary>
    /// Upload viewport images (as base64 JPEG) to the Cyneza file hosting service.
    /// Returns uploaded_files entries and the first viewport URL (or null if there were no viewports).
    /// Falls back to inline base64 data URI if file upload fails.
    /// </summary>
    public static async Task<(List<Dictionary<string, object>> uploadedFiles, string? viewportUrl)> UploadViewportsAsync(
        IReadOnlyList<(string Name, string Base64)> viewports,
        string baseUrl,
        string workflowId)
    {
        var uploadedFiles = new List<Dictionary<string, object>>();
        string? viewportUrl = null;

        foreach (var (name, base64) in viewports)
        {
            string? url = null;
            // A fresh GUID per image keeps concurrent uploads from sharing a temp file.
            var tempPath = Path.Combine(Path.GetTempPath(), $"cyneza_vp_{Guid.NewGuid():N}.jpg");
            try
            {
                var bytes = Convert.FromBase64String(base64);
                File.WriteAllBytes(tempPath, bytes);
                // Any failure here, including invalid base64 or a write error, leaves url null and
                // triggers the inline fallback.
                url = await CynezaApi.UploadFileAsync(baseUrl, tempPath, "image/jpeg", workflowId).ConfigureAwait(false);
            }
            catch { }
            finally
            {
                // Deleting a file that was never written does not throw, and any other delete
                // error is ignored so it cannot mask the upload result.
                try { File.Delete(tempPath); } catch { }
            }

            if (!string.IsNullOrEmpty(url))
            {
                // viewportUrl takes the first image, whether it was uploaded or inlined, so it
                // stays null only when there are no viewports.
                if (viewportUrl == null) viewportUrl = url;
                // Size is reported as 0 for uploaded images.
                uploadedFiles.Add(new Dictionary<string, object>
                {
                    ["name"] = $"viewport_{name}.jpg",
                    ["url"] = url!,
                    ["type"] = "image/jpeg",
                    ["size"] = 0,
                });
            }
            else
            {
                // Fallback: inline base64 data URI
                var dataUri = $"data:image/jpeg;base64,{base64}";
                if (viewportUrl == null) viewportUrl = dataUri;
                uploadedFiles.Add(CynezaFileHelper.CreateFileEntry($"viewport_{name}.jpg", dataUri, "image/jpeg"));
            }
        }

        return (uploadedFiles, viewportUrl);
    }
}
