using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.SystemExtension;
using System.Text.Json.Nodes;
using Xunit;

namespace ConsoleTasks.Tests
{
    /// <summary>
    /// Starts stubs/CloudStandIn once on a fresh data folder and runs the built program against it as a
    /// child process with HTTP_PROXY, HTTPS_PROXY and SSL_CERT_FILE set, as a user would.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Data = Directory.CreateTempSubdirectory("standin").FullName;
        readonly int httpPort = FreePort(), connectPort = FreePort(), sqlPort = FreePort();
        readonly Process server;
        readonly HttpClient direct = new();

        public StandIn()
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "CloudStandIn"))) root = Path.GetDirectoryName(root)!;
            var dll = Directory.GetFiles(Path.Combine(root, "stubs", "CloudStandIn", "bin"), "CloudStandIn.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, Data, $"{httpPort}", $"{connectPort}", $"{sqlPort}" }, RedirectStandardOutput = true })!;
            while (server.StandardOutput.ReadLine() is { } line && line != "ready") { }
            direct.BaseAddress = new Uri($"http://127.0.0.1:{httpPort}/");
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A connection string to the stand-in's SQL Server; database NAME is made from sql/NAME.sql.</summary>
        public string Sql(string database) => $"Server=127.0.0.1,{sqlPort};Database={database};User ID=sa;Password=standin;Encrypt=False";

        /// <summary>Writes an input file into the data folder (groups/, tsv/, imdb/, www/, sql/ ...).</summary>
        public string Write(string relative, object content)
        {
            var path = Path.Combine(Data, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (content is byte[] bytes) File.WriteAllBytes(path, bytes);
            else File.WriteAllText(path, content as string ?? content.ToJSONString());
            return path;
        }

        /// <summary>Clears what earlier calls stored.</summary>
        public void Reset() => direct.PostAsync("_standin/reset", null).Result.EnsureSuccessStatusCode();

        /// <summary>Posts to a stand-in service directly, e.g. ("api/index?key=K", value) stores a media index entry.</summary>
        public void Post(string pathAndQuery, string body) => direct.PostAsync(pathAndQuery, new StringContent(body)).Result.EnsureSuccessStatusCode();

        public JsonNode State() => JsonNode.Parse(direct.GetStringAsync("_standin/state").Result)!;

        /// <summary>Runs a task; stops it once a printed line satisfies stopWhen. httpsProxy replaces the stand-in's CONNECT port.</summary>
        public (int Code, string Output) Run(string task, string parameter = "", Func<string, bool>? stopWhen = null, int timeoutSeconds = 120, string? httpsProxy = null)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { typeof(consoletasks.Program).Assembly.Location, task, parameter }) info.ArgumentList.Add(a);
            info.Environment["HTTP_PROXY"] = $"http://127.0.0.1:{httpPort}";
            info.Environment["HTTPS_PROXY"] = httpsProxy ?? $"http://127.0.0.1:{connectPort}";
            info.Environment["SSL_CERT_FILE"] = Path.Combine(Data, "ca.pem");
            info.Environment["NO_PROXY"] = "";
            info.Environment["LookupConnectionString"] = Sql("Lookup");
            var output = new System.Text.StringBuilder();
            using var process = new Process { StartInfo = info };
            var stopped = new ManualResetEventSlim();
            DataReceivedEventHandler onLine = (_, e) =>
            {
                if (e.Data == null) return;
                lock (output) output.AppendLine(e.Data);
                if (stopWhen?.Invoke(e.Data) == true) stopped.Set();
            };
            process.OutputDataReceived += onLine;
            process.ErrorDataReceived += onLine;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var exited = Task.Run(() => process.WaitForExit(timeoutSeconds * 1000));
            WaitHandle.WaitAny([stopped.WaitHandle, ((IAsyncResult)exited).AsyncWaitHandle], timeoutSeconds * 1000);
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            lock (output) return (stopped.IsSet ? 0 : process.ExitCode, output.ToString());
        }

        public void Dispose()
        {
            server.Kill(true);
            Directory.Delete(Data, true);
        }
    }

    [CollectionDefinition("standin")]
    public class StandInCollection : ICollectionFixture<StandIn> { }
}
