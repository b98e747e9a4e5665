/*
 * Checks updating against RuntimeServer on a free loopback port. CheckAsync is expected to
 * download and unpack the served renderer once and leave it staged for a trial. Stage must refuse
 * each bad package with IOException and leave the root holding only state.txt.
 */
using System.Net;
using System.Net.Sockets;
using ValnoRex.Screensaver.Stubs;

namespace ValnoRex.Screensaver.Tests;

public class UpdateTests
{
    static readonly string Version = new('4', 64);

    [Fact]
    public async Task CheckAsyncStagesTheServedRendererOnce()
    {
        // Port 0 lets the system choose a free port. The listener is then stopped so that
        // RuntimeServer's HttpListener can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/"; listener.Stop();
        using var server = new RuntimeServer(Renderers.Copy(Version), prefix);
        var root = Renderers.Folder();
        // The third argument is the base of the player-runtime endpoints, the same path
        // RuntimeServer answers under.
        var cache = new RendererCache(root, Renderers.Player, prefix + "api/player-runtime/");
        await cache.CheckAsync(CancellationToken.None);
        Assert.True(cache.HasStaged);
        Assert.True(File.Exists(Path.Combine(root, Version, "index.html")));
        // A marker file in the unpacked folder. It survives the second CheckAsync only if the same
        // version is not unpacked again.
        var mark = Path.Combine(root, Version, "mark.txt"); File.WriteAllText(mark, "");
        await cache.CheckAsync(CancellationToken.None);
        Assert.True(File.Exists(mark));
        Assert.True(cache.BeginTrial());
        Assert.Equal(Path.Combine(root, Version), cache.Folder);
    }

    [Fact]
    public void StageRefusesBadPackagesAndLeavesNothingBehind()
    {
        var root = Renderers.Folder(); var cache = new RendererCache(root, Renderers.Player);
        (RendererCache.Manifest, string) Package(string folder, string? extra = null) { var zip = Path.Combine(Renderers.Folder(), "renderer.zip"); return (Renderers.Zip(folder, zip, extra), zip); }
        var good = Renderers.Copy(Version); var withoutApp = Renderers.Copy(Version); File.Delete(Path.Combine(withoutApp, "app.js"));
        var (manifest, zip) = Package(good);
        // Bad cases: size off by one, wrong hash, an entry leaving the folder, an .exe entry, a
        // renderer without app.js, and a manifest version that differs from renderer-version.txt.
        foreach (var (bad, archive) in new[] { (manifest with { Bytes = manifest.Bytes + 1 }, zip), (manifest with { Hash = new string('0', 64) }, zip),
            Package(good, "../x.js"), Package(good, "x.exe"), Package(withoutApp), (manifest with { Version = new string('6', 64) }, zip) })
        {
            Assert.Throws<IOException>(() => cache.Stage(bad, archive));
            Assert.False(cache.HasStaged);
            // The root is expected to hold only state.txt, with no partly unpacked folder or
            // leftover file.
            Assert.Equal([Path.Combine(root, "state.txt")], Directory.GetFileSystemEntries(root));
        }
    }
}
