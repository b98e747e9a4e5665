/*
 * Maps a local player request path to a file path relative to the renderer folder, or to null when
 * the path is refused, and picks a content type from a file's extension. Asset accepts three
 * shapes. The root or /player gives index.html. /runtime/resource/ followed by the hex of a UTF-8
 * file name gives a file under _framework/. Any other path must consist of segments made only of
 * ASCII letters, digits, hyphen, dot or underscore.
 */
using System.Text;

namespace ValnoRex.Screensaver;

public static class LocalPlayerRoute
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "/API/x" is not treated as remote.
    /// </summary>
    public static bool IsRemoteApi(string path) => path.StartsWith("/api/", System.StringComparison.Ordinal);

    public static string? Asset(string path)
    {
        if (path is "/" or "/player") return "index.html";
        if (path.StartsWith("/runtime/resource/", System.StringComparison.Ordinal))
        {
            var hex = path["/runtime/resource/".Length..];
            // Each byte takes two hex digits, so an odd length is refused before decoding; "abc"
            // has length 3 and gives null.
            if (hex.Length is 0 or > 800 || hex.Length % 2 != 0) return null;
            byte[] bytes;
            // Characters that are not hex, such as "zz", throw FormatException here, which becomes
            // null.
            try { bytes = Convert.FromHexString(hex); }
            catch (FormatException) { return null; }
            var name = Encoding.UTF8.GetString(bytes);
            // Simple forbids slashes, so the decoded name is a single file name, and only .dat or
            // .pdb names pass.
            return Simple(name) && (name.EndsWith(".dat", StringComparison.Ordinal) || name.EndsWith(".pdb", StringComparison.Ordinal))
                ? "_framework/" + name : null;
        }
        if (!path.StartsWith('/') || path.Contains("..", System.StringComparison.Ordinal) || path.Contains('%') || path.Contains('\\')) return null;
        var relative = path[1..];
        // Split keeps empty segments and Simple refuses them, so "/a//b.js" and a trailing slash
        // both give null.
        return relative.Split('/').All(Simple) ? relative : null;
    }

    static bool Simple(string value) => value.Length > 0 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Matching is on the lowercased last extension, so ".JS" matches; an unknown or missing
    /// extension gives application/octet-stream.
    /// </summary>
    public static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".wasm" => "application/wasm",
        ".js" => "text/javascript",
        ".css" => "text/css",
        ".json" => "application/json",
        ".html" => "text/html",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream"
    };
}
