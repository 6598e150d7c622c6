using System;
using System.Drawing;
using Xunit;

// window_bounds and window_rect, over windows of the test's own; the hwnd is the X window id.
public class WindowTests : WorkerTest
{
    const int Bg = 0x33CC66;

    string Send(string cmd, IntPtr hwnd)
    {
        return w.Send("{\"cmd\":\"" + cmd + "\",\"hwnd\":" + hwnd + ",\"path\":\"" + png + "\"}");
    }

    [Fact]
    public void WindowBoundsTellsTheWindowAndThePointer()
    {
        var win = display.Window(150, 120, 300, 200, Bg);
        display.Pointer(200, 150);
        Assert.Equal("OK 150 120 300 200 200 150", Send("window_bounds", win));
    }

    [Fact]
    public void WindowRectCapturesTheWindowWithThePointer()
    {
        var win = display.Window(150, 120, 300, 200, Bg);
        display.Pointer(225, 170);
        Assert.Equal("OK 0.25 0.25 300 200", Send("window_rect", win));
        Size size;
        Assert.Equal(new Rectangle(75, 50, 32, 32), Display.Changed(png, Bg, out size));
        Assert.Equal(new Size(300, 200), size);
    }

    [Fact]
    public void WindowRectJoinsPopupsWithTheirOwnerAndClipsToTheMonitor()
    {
        // Each popup reaches past its owner at (100,100,300,200): joined, they span (100,100)-(450,350).
        var owner = display.Window(100, 100, 300, 200, Bg);
        display.Pointer(275, 225);
        Assert.Equal("OK 0.5 0.5 350 250", Send("window_rect", display.Window(350, 250, 100, 100, Bg, "#32768", owner)));
        Assert.Equal("OK 0.5 0.5 350 250", Send("window_rect", display.Window(250, 150, 100, 100, Bg, "ComboLBox", parent: owner)));
        // A menu with no owner or parent is joined with the focused window.
        display.Focus(owner);
        Assert.Equal("OK 0.5 0.5 350 250", Send("window_rect", display.Window(350, 250, 100, 100, Bg, "#32768")));
        // Another class is not joined; a window partly off the screen is clipped to it, and the
        // pointer left of it clamps to 0.
        int right = display.Screen.Width;
        Assert.Equal("OK 0 0.875 100 200", Send("window_rect", display.Window(right - 100, 50, 300, 200, Bg, "Other", owner)));
    }

    [Fact]
    public void WindowCommandsRefuseWhatIsNoWindow()
    {
        Assert.Equal("ERROR: Invalid window handle 999999999", Send("window_rect", new IntPtr(999999999)));
        Assert.Equal("ERROR: Invalid window handle 999999999", Send("window_bounds", new IntPtr(999999999)));
        Assert.StartsWith("ERROR: ", w.Send("{\"cmd\":\"window_rect\",\"path\":\"" + png + "\"}"));
        // The X error of an id that is no window does not end the worker.
        Assert.Equal("ERROR: unknown command", w.Send("{\"cmd\":\"nope\"}"));
    }
}
