/*
 * Runs ToolDownloader against a local HttpListener that serves 300000 seeded random bytes and
 * honours byte ranges. The test checks that the file arrives byte for byte and through more than
 * one ranged request. It then checks that the console progress lines stop growing once the
 * download is over. The console is swapped for a synchronized StringWriter so lines written from
 * background threads can be counted, and it is restored before the last assert.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ToolBox.Tests
{
    public class ToolDownloaderTests
    {
        readonly byte[] content = new byte[300000];
        int rangeRequests;

        [Fact]
        public void DownloadToolFetchesTheFileWholeInSeveralPartsAndThenStopsReporting()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            new Random(1).NextBytes(content);
            // Binding to port 0 lets the OS pick a free port, and stopping the probe frees it for
            // HttpListener's prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        Task.Run(() => Serve(context));
                    }
                });

                new ToolDownloader().DownloadTool(prefix + "tool.exe", local);

                Assert.True(WaitForFile(local), "the file did not arrive whole");
                // rangeRequests counts only requests with a Range header, so more than one shows
                // the file was split.
                Assert.True(rangeRequests > 1, "the file came in one part");
            }
            File.Delete(local);
            // The count is taken 1.5 seconds after the download ends, then again 2.5 seconds
            // later; equal counts show reporting has stopped.
            Thread.Sleep(1500);
            int reports = ProgressLines(output);
            Thread.Sleep(2500);
            Console.SetOut(console);
            Assert.Equal(reports, ProgressLines(output));
        }

        static int ProgressLines(StringWriter output)
        {
            return output.ToString().Split('\n').Count(line => line.StartsWith("Progress: "));
        }

        void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            response.AddHeader("Accept-Ranges", "bytes");
            int start = 0;
            int end = content.Length - 1;
            string range = context.Request.Headers["Range"];
            if (range != null)
            {
                // Expects "bytes=start-end" with both bounds: "bytes=100000-199999" gives start
                // 100000, end 199999, status 206 and 100000 bytes.
                string[] bounds = range.Substring("bytes=".Length).Split('-');
                start = int.Parse(bounds[0]);
                end = int.Parse(bounds[1]);
                response.StatusCode = 206;
                Interlocked.Increment(ref rangeRequests);
            }
            response.ContentLength64 = end - start + 1;
            // A HEAD request gets the Accept-Ranges header and the length, but no body.
            if (context.Request.HttpMethod != "HEAD")
            {
                response.OutputStream.Write(content, start, end - start + 1);
            }
            response.Close();
        }

        bool WaitForFile(string path)
        {
            // Polls up to 300 times, 100 ms apart, so about 30 seconds; an IOException, such as
            // the file not existing yet, counts as not ready.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    if (File.ReadAllBytes(path).SequenceEqual(content))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
