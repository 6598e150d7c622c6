using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share one display and one pointer, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The built worker as a child process, talked to line by line as the recording application does.
sealed class Worker : IDisposable
{
    readonly Process p;

    public Worker()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CaptureWorker.exe");
        p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        });
        p.ErrorDataReceived += (s, e) => { };
        p.BeginErrorReadLine();
        Assert.Equal("READY", p.StandardOutput.ReadLine());
    }

    public string Send(string line)
    {
        p.StandardInput.WriteLine(line);
        p.StandardInput.Flush();
        return p.StandardOutput.ReadLine();
    }

    // Closes stdin and returns the exit code, once the worker has ended.
    public int Close()
    {
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(10000));
        return p.ExitCode;
    }

    public void Dispose()
    {
        if (!p.HasExited) p.Kill();
        p.Dispose();
    }
}

// Each test's own worker and display connection, and a path for the worker's PNG.
public abstract class WorkerTest : IDisposable
{
    internal readonly Display display = new Display();
    internal readonly Worker w = new Worker();
    protected readonly string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

    public void Dispose() { w.Dispose(); display.Dispose(); File.Delete(png); }
}
