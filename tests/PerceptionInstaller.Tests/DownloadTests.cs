/*
 * Drives CdnDownload against a local HttpListener that serves a random 300000-byte body, answering
 * each request whole, cut short or stalled as each test scripts it. Each test downloads to its own
 * temp file and collects the progress reports it gets. Dispose closes the listener and deletes the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PerceptionInstaller;
using Xunit;

public class DownloadTests : IDisposable
{
    private readonly byte[] body = RandomNumberGenerator.GetBytes(300000);
    private readonly string file = Path.Combine(Path.GetTempPath(), "perception-test-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener listener = new HttpListener();
    private readonly string address;

    public DownloadTests()
    {
        // Port 0 lets the system choose a free port, and the probe is stopped so HttpListener can
        // take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(address);
        listener.Start();
    }

    public void Dispose()
    {
        listener.Close();
        File.Delete(file);
    }

    private sealed class Reports : List<DownloadProgress>, IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value)
        {
            // Reports arrive on whichever thread the download resumes on, so each Add is taken
            // under a lock.
            lock (this)
            {
                Add(value);
            }
        }
    }

    /// <summary>
    /// The hash is of the bytes passed in, so passing the body makes verification pass and anything
    /// else makes it fail.
    /// </summary>
    private DownloadItem Item(byte[] hashed)
    {
        return new DownloadItem("测试包", "client.msi", address + "client.msi", body.Length, Convert.ToHexString(SHA256.HashData(hashed)));
    }

    /// <summary>
    /// Announces the full body length but writes only length bytes, and Abort drops the connection
    /// so the client's read breaks instead of ending cleanly.
    /// </summary>
    private async Task Answer(int length, bool abort)
    {
        HttpListenerContext context = await listener.GetContextAsync();
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, length);
        if (abort)
        {
            context.Response.Abort();
        }
        else
        {
            context.Response.Close();
        }
    }

    [Fact]
    public void PlanListsMissingRuntimesFirstThenTheClient()
    {
        Assert.Equal(new[] { DownloadPlan.Net, DownloadPlan.WebView2, DownloadPlan.Client }, DownloadPlan.Create(false, false, true));
        Assert.Equal(new[] { DownloadPlan.WebView2 }, DownloadPlan.Create(true, false, false));
        Assert.Empty(DownloadPlan.Create(true, true, false));
    }

    [Fact]
    public async Task CutAnswerIsFetchedAgainAndVerified()
    {
        // The cut answer becomes reconnect attempt 1, and after a one-second wait the second
        // request gets the whole body.
        Task server = Task.Run(async () =>
        {
            await Answer(1000, true);
            await Answer(body.Length, false);
        });
        Reports reports = new Reports();
        await CdnDownload.DownloadAsync(Item(body), file, reports, CancellationToken.None);
        await server;
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.Contains(reports, p => p.IsReconnecting && p.Attempt == 1);
        Assert.Contains(reports, p => p.Percent == 100 && p.Received == body.Length);
        Assert.True(reports.Last().IsVerifying);
    }

    [Fact]
    public async Task WrongHashFailsAndLeavesNoFile()
    {
        // The body arrives whole but the expected hash is of one zero byte, so DownloadAsync
        // deletes the file and throws IOException.
        Task server = Answer(body.Length, false);
        await Assert.ThrowsAsync<IOException>(() => CdnDownload.DownloadAsync(Item(new byte[1]), file, new Reports(), CancellationToken.None));
        await server;
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task CancellingAStalledDownloadThrowsCancelled()
    {
        using (CancellationTokenSource cancellation = new CancellationTokenSource())
        {
            Task server = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, 1000);
                // Cancelled only once the request has arrived, so a slow start cannot leave the
                // server waiting for a request that was cancelled before it was sent.
                cancellation.CancelAfter(300);
            });
            // Only 1000 bytes are sent and the response is left open, so the read stalls until the
            // token fires, and DownloadAsync reports cancellation instead of reconnecting.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CdnDownload.DownloadAsync(Item(body), file, new Reports(), cancellation.Token));
            await server;
        }
    }
}
