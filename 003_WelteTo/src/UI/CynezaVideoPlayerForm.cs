/*
 * Shows a media URL in a resizable window that embeds it in an HTML video element, or hands it to
 * the operating system's default handler. TryShowForUrl trims the input and sends data: URIs
 * straight to the shell; otherwise it builds the form. If building or showing the form throws, it
 * falls back to the shell as well. TryShellOpen acts only on http, https and data: strings and
 * ignores failures.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;

namespace WelteTo.UI;

/// <summary>
/// Opens Cyneza-hosted video URLs in a WebBrowser control; data URIs are handed to the shell.
/// </summary>
internal sealed class CynezaVideoPlayerForm : Form
{
    private CynezaVideoPlayerForm(string mediaUrl)
    {
        Text = "Cyneza — video";
        Width = 800;
        Height = 520;
        MinimumSize = new Size(400, 300);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(17, 17, 17);

        var browser = new WebBrowser
        {
            Dock = DockStyle.Fill,
            ScriptErrorsSuppressed = true,
            IsWebBrowserContextMenuEnabled = true,
            AllowWebBrowserDrop = false,
            WebBrowserShortcutsEnabled = true,
        };
        Controls.Add(browser);

        // Escape turns quotes, ampersands and angle brackets into entities, so the URL stays
        // inside the src attribute.
        var escaped = System.Security.SecurityElement.Escape(mediaUrl);
        browser.DocumentText =
            "<!DOCTYPE html><html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/></head>" +
            "<body style=\"margin:0;background:#111;\"><video src=\"" + escaped +
            "\" controls autoplay playsinline style=\"width:100%;height:100%;object-fit:contain\"></video></body></html>";
    }

    /// <param name="url">Non-empty https (or data:) URL.</param>
    public static void TryShowForUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;

        var u = url.Trim();
        if (u.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            TryShellOpen(u);
            return;
        }

        try
        {
            // Modeless window owned by the document editor when available.
            var owner = Instances.DocumentEditor;
            // Shown modelessly, so the caller returns at once. With an owner, the window stays
            // above the editor.
            var form = new CynezaVideoPlayerForm(u);
            if (owner != null && !owner.IsDisposed)
                form.Show(owner);
            else
                form.Show();
        }
        catch
        {
            TryShellOpen(u);
        }
    }

    private static void TryShellOpen(string pathOrUrl)
    {
        // Anything else, such as a local path or a file: URL, is dropped without any message.
        if (!pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !pathOrUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = pathOrUrl,
                UseShellExecute = true,
            });
        }
        catch
        {
            // no default browser / invalid association
        }
    }
}
