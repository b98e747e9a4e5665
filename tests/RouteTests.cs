/*
 * Tests LocalPlayerRoute. Player paths and the hex resource form map to renderer-relative files,
 * /api/ paths are flagged remote, refused paths give null, and Mime follows the extension.
 */
using System.Text;

namespace ValnoRex.Screensaver.Tests;

public class RouteTests
{
    /// <summary>
    /// Builds the resource form Asset decodes: uppercase hex of the name's UTF-8 bytes after
    /// /runtime/resource/.
    /// </summary>
    static string Hex(string name) => "/runtime/resource/" + Convert.ToHexString(Encoding.UTF8.GetBytes(name));

    [Fact]
    public void PlayerPathsGiveRendererFilesAndApiGoesRemote()
    {
        Assert.Equal("index.html", LocalPlayerRoute.Asset("/"));
        Assert.Equal("index.html", LocalPlayerRoute.Asset("/player"));
        Assert.Equal("app.js", LocalPlayerRoute.Asset("/app.js"));
        Assert.Equal("_framework/blazor.webassembly.js", LocalPlayerRoute.Asset("/_framework/blazor.webassembly.js"));
        Assert.Equal("_framework/dotnet.dat", LocalPlayerRoute.Asset(Hex("dotnet.dat")));
        Assert.True(LocalPlayerRoute.IsRemoteApi("/api/session"));
        Assert.False(LocalPlayerRoute.IsRemoteApi("/app.js"));
    }

    [Fact]
    public void UnsafePathsAreRefusedAndTypesFollowTheExtension()
    {
        // Each path trips a different check: a .js name in resource form, an odd hex length,
        // non-hex digits, a dot-dot, a percent escape, a backslash, and an empty segment.
        foreach (var path in new[] { Hex("dotnet.js"), "/runtime/resource/abc", "/runtime/resource/zz", "/../x.js", "/a%2e.js", "/a\\b.js", "/a//b.js" })
            Assert.Null(LocalPlayerRoute.Asset(path));
        Assert.Equal("application/wasm", LocalPlayerRoute.Mime("_framework/dotnet.wasm"));
        Assert.Equal("text/javascript", LocalPlayerRoute.Mime("app.js"));
        Assert.Equal("application/octet-stream", LocalPlayerRoute.Mime("x.unknown"));
    }
}
