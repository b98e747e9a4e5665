using System.IO.Compression;
using System.Security.Cryptography;

namespace ValnoRex.Screensaver.Tests;

static class Renderers
{
    public static readonly string Player = Path.Combine(AppContext.BaseDirectory, "player");

    /// <summary>
    /// Each call makes a new uniquely named temp folder, so tests share no files.
    /// </summary>
    public static string Folder() => Directory.CreateTempSubdirectory("valnorex-").FullName;

    // A copy of the stand-in player under another renderer version.
    public static string Copy(string version)
    {
        var folder = Folder();
        foreach (var file in Directory.GetFiles(Player, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(Player, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(folder, "renderer-version.txt"), version);
        return folder;
    }

    // Zips a folder, with one more empty entry if extra is given, and returns the manifest that describes the zip.
    public static RendererCache.Manifest Zip(string folder, string zip, string? extra = null)
    {
        ZipFile.CreateFromDirectory(folder, zip);
        // The entry is added before hashing, so the manifest matches a package whose contents are
        // bad.
        if (extra != null) using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update)) archive.CreateEntry(extra);
        var bytes = File.ReadAllBytes(zip);
        // Lowercase hex, since Parse refuses uppercase hashes.
        return new(File.ReadAllText(Path.Combine(folder, "renderer-version.txt")), Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length);
    }

    public static void Stage(RendererCache cache, string version)
    {
        // The zip is kept outside the copied folder it packs.
        var zip = Path.Combine(Folder(), "renderer.zip");
        cache.Stage(Zip(Copy(version), zip), zip);
    }
}
