using System.Drawing;
using Cyneza.Common;

namespace Cyneza.Tests;

public class CommonTests
{
    [Fact]
    public void CaptureViewports_ActiveView()
    {
        var shots = CynezaViewportCapture.CaptureViewports("", 64, 48);
        Assert.Single(shots);
        Assert.Equal("Perspective", shots[0].Name);
        using var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(shots[0].Base64)));
        Assert.Equal(64, bmp.Width);
    }
}
