/*
 * Checks RendererCache.Parse. A manifest with protocol, version, sha256 and bytes lines parses to
 * the matching record. Each changed copy must throw ArgumentException: another protocol, a short
 * version, an uppercase hash, zero or over-limit bytes, an unknown key, or a repeated key.
 */
namespace ValnoRex.Screensaver.Tests;

public class ManifestTests
{
    static readonly string Version = new('1', 64), Hash = new('a', 64);

    [Fact]
    public void ParseReadsWellFormedManifestsAndRefusesTheRest()
    {
        var good = $"protocol=1\nversion={Version}\nsha256={Hash}\nbytes=42\n";
        Assert.Equal(new RendererCache.Manifest(Version, Hash, 42), RendererCache.Parse(good));
        foreach (var bad in new[] { good.Replace("protocol=1", "protocol=2"), good.Replace(Version, "v1"), good.Replace(Hash, Hash.ToUpperInvariant()),
            good.Replace("bytes=42", "bytes=0"), good.Replace("bytes=42", "bytes=" + (RendererCache.DownloadLimit + 1)), good + "extra=1\n", good + "bytes=42\n" })
            Assert.Throws<ArgumentException>(() => RendererCache.Parse(bad));
    }
}
