/*
 * Drives the worker with screen, selection and screen_monitor commands, then reads back its PNG
 * and finds the box of pixels that differ from the background. Each test gets a fresh worker and
 * display connection from WorkerTest, and the constructor's 400x300 window covers every captured
 * area, so only the drawn pointer or overlay stands out.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

// screen, selection and screen_monitor, over a window of the test's own with a plain background at (100,100).
public class CaptureTests : WorkerTest
{
    const int Bg = 0x3366CC;
    /// <summary>
    /// The area from (120,110) to (320,260) lies inside the window.
    /// </summary>
    const string Area = "\"x\":120,\"y\":110,\"w\":200,\"h\":150,";

    public CaptureTests() { display.Window(100, 100, 400, 300, Bg); }

    // The reply, and the box of the PNG's pixels that differ from the window's background.
    Rectangle Capture(string cmd, string fields, out Size size)
    {
        // Deleting first means Changed reads only what this call wrote.
        File.Delete(png);
        Assert.Equal("OK", w.Send("{\"cmd\":\"" + cmd + "\",\"path\":\"" + png + "\"," + fields + "}"));
        return Display.Changed(png, Bg, out size);
    }

    [Theory]
    [InlineData("screen", "1", 32)]
    [InlineData("selection", "1.5", 48)]
    public void CapturesTheAreaWithThePointer(string cmd, string sf, int pointer)
    {
        Size size;
        // The pointer lands at 170-120=50, 150-110=40 in the image; its size is 32 at sf 1 and
        // 32*1.5=48 at sf 1.5.
        Assert.Equal(new Rectangle(50, 40, pointer, pointer), Capture(cmd, Area + "\"cx\":170,\"cy\":150,\"sf\":" + sf, out size));
        Assert.Equal(new Size(200, 150), size);
    }

    [Fact]
    public void ScreenPointerSizeOverlayAndPath()
    {
        Size size;
        // max(16, 32 * 0.25): never below 16 px.
        Assert.Equal(new Rectangle(50, 40, 16, 16), Capture("screen", Area + "\"cx\":170,\"cy\":150,\"sf\":0.25", out size));
        Assert.Equal(Rectangle.Empty, Capture("screen", Area + "\"cx\":170,\"cy\":-1", out size));
        // The debug overlay: four lines make a box 84 px tall in the top-left corner.
        var box = Capture("screen", Area + "\"debug\":true", out size);
        Assert.Equal(new Point(0, 0), box.Location);
        Assert.Equal(84, box.Height);
        Assert.Equal("ERROR: missing path", w.Send("{\"cmd\":\"screen\"," + Area + "\"path\":\"\"}"));
    }

    [Fact]
    public void SelectionDrawsThePointerOnlyWhenGivenAndInside()
    {
        Size size;
        Assert.Equal(Rectangle.Empty, Capture("selection", Area + "\"cx\":170", out size));
        // Here cx 110 is left of the area's x of 120.
        Assert.Equal(Rectangle.Empty, Capture("selection", Area + "\"cx\":110,\"cy\":150", out size));
        Assert.Equal("ERROR: Selection has zero size", w.Send("{\"cmd\":\"selection\"," + Area.Replace("\"w\":200", "\"w\":0") + "\"path\":\"" + png + "\"}"));
    }

    [Fact]
    public void ScreenMonitorCapturesTheMonitorUnderThePointer()
    {
        Size screen = display.Screen, size;
        display.Window(0, 0, screen.Width, screen.Height, Bg);
        display.Pointer(300, 200);
        // The reply gives the monitor's box, then the pointer position.
        Assert.Equal("OK 0 0 " + screen.Width + " " + screen.Height + " 300 200", w.Send("{\"cmd\":\"screen_monitor\",\"path\":\"" + png + "\"}"));
        Assert.Equal(new Rectangle(300, 200, 32, 32), Display.Changed(png, Bg, out size));
        Assert.Equal(screen, size);
    }
}
