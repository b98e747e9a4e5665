// Stand-in for the ValnoRex player-runtime server, which can't be had: serves one renderer folder,
// zipped, as GET <prefix>api/player-runtime/manifest and GET <prefix>api/player-runtime/<version>.zip over HttpListener.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ValnoRex.Screensaver.Stubs;

public sealed class RuntimeServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly byte[] package, manifest;
    readonly string version;

    public RuntimeServer(string folder, string prefix)
    {
        using (var zip = new MemoryStream()) { ZipFile.CreateFromDirectory(folder, zip); package = zip.ToArray(); }
        version = File.ReadAllText(Path.Combine(folder, "renderer-version.txt")).Trim();
        manifest = Encoding.UTF8.GetBytes($"protocol=1\nversion={version}\nsha256={Convert.ToHexStringLower(SHA256.HashData(package))}\nbytes={package.Length}\n");
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Serve();
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            var path = context.Request.HttpMethod == "GET" ? context.Request.Url!.AbsolutePath : "";
            var body = path == "/api/player-runtime/manifest" ? manifest : path == "/api/player-runtime/" + version + ".zip" ? package : null;
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    static void Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: runtime-server <renderer folder> <prefix, such as http://127.0.0.1:5080/>"); Environment.Exit(2); }
        using var server = new RuntimeServer(args[0], args[1]);
        Console.WriteLine("Serving " + server.version + " at " + args[1] + "api/player-runtime/");
        Thread.Sleep(Timeout.Infinite);
    }
}
