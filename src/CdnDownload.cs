using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PerceptionInstaller
{
    internal static class CdnDownload
    {
        // The window shows the attempt as "n/3", so this count is part of what the user reads.
        internal const int Reconnects = 3;

        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Fetches the whole file again after a break instead of asking for a range, so a plain
        /// server that ignores Range works too.
        /// </summary>
        internal static async Task DownloadAsync(DownloadItem item, string file, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    await TransferAsync(item, file, progress, token).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is IOException)
                {
                    // A read torn down by cancelling is reported as cancelled, never as a break.
                    token.ThrowIfCancellationRequested();
                    if (attempt == Reconnects)
                    {
                        throw new IOException("下载 " + item.Name + " 时连接多次中断：" + ex.Message, ex);
                    }
                    progress.Report(new DownloadProgress { IsReconnecting = true, Attempt = attempt + 1 });
                    await Task.Delay(1000 * (attempt + 1), token).ConfigureAwait(false);
                }
            }
            progress.Report(new DownloadProgress { IsVerifying = true });
            bool valid;
            using (FileStream input = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create())
            {
                valid = (item.Size == 0 || input.Length == item.Size) && (item.Sha256 == null ||
                    string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), item.Sha256, StringComparison.OrdinalIgnoreCase));
            }
            if (!valid)
            {
                File.Delete(file);
                throw new IOException(item.Name + " 下载文件校验失败，请重试。");
            }
        }

        private static async Task TransferAsync(DownloadItem item, string file, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            using (HttpResponseMessage response = await Client.GetAsync(item.Address, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? announced = response.Content.Headers.ContentLength;
                long total = announced ?? item.Size;
                long received = 0;
                long reported = 0;
                Stopwatch watch = Stopwatch.StartNew();
                byte[] buffer = new byte[81920];
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = File.Create(file))
                {
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        received += read;
                        // Reports are spaced out so the window is not flooded with updates.
                        if (watch.ElapsedMilliseconds - reported >= 200 || received == total)
                        {
                            reported = watch.ElapsedMilliseconds;
                            progress.Report(new DownloadProgress
                            {
                                Percent = total > 0 ? (int)(received * 100 / total) : 0,
                                Received = received,
                                Total = total,
                                BytesPerSecond = (long)(received / Math.Max(watch.Elapsed.TotalSeconds, 0.001))
                            });
                        }
                    }
                }
                // A body shorter than the server announced means the connection broke, so it is
                // fetched again rather than verified.
                if (announced.HasValue && received != announced.Value)
                {
                    throw new IOException("连接中断，下载内容不完整。");
                }
            }
        }
    }
}
