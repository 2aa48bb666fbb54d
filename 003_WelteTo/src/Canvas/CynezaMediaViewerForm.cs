using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Cyneza.Common;
using WelteTo.UI;

namespace WelteTo.Canvas;

internal enum MediaViewerKind { Image, Video, Model3d }

/// <summary>
/// Opens a run's media in a window of its own: videos in the video player, images as a picture, and 3D models (OBJ
/// text) as a summary of their vertices and faces. The target is an http(s) or file: URL, or a local path.
/// </summary>
internal static class CynezaMediaViewerForm
{
    public static void Show(string target, MediaViewerKind kind)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        if (kind == MediaViewerKind.Video)
        {
            CynezaVideoPlayerForm.TryShowForUrl(target);
            return;
        }

        byte[] bytes;
        try { bytes = ReadAll(target.Trim()); }
        catch { return; }
        if (kind == MediaViewerKind.Image)
        {
            var bitmap = CynezaResultExtractor.DecodeRasterBytesToBitmap(bytes);
            if (bitmap == null) return;
            // The same window the run card opens for a local bitmap.
            var form = new Form
            {
                Text = "Image Preview",
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Color.Black,
                Size = new Size(800, 600)
            };
            form.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = bitmap });
            form.FormClosed += (_, _) => bitmap.Dispose();
            form.Show();
            return;
        }

        var lines = Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.TrimStart()).ToList();
        int vertices = lines.Count(l => l.StartsWith("v "));
        int faces = lines.Count(l => l.StartsWith("f "));
        var model = new Form
        {
            Text = "Model Preview",
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.FromArgb(17, 17, 17),
            Size = new Size(420, 160)
        };
        model.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.Gainsboro,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = Path.GetFileName(target.Split('?')[0]) + "\n" + vertices + " vertices, " + faces + " faces"
        });
        model.Show();
    }

    private static byte[] ReadAll(string target)
    {
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return CynezaApi.HttpClient.GetByteArrayAsync(target).GetAwaiter().GetResult();
        return File.ReadAllBytes(target.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(target).LocalPath : target);
    }
}
