// Stand-in for the vendor's update server: builds a release of the plug-in for a given version
// from the stand-in plug-in files in stubs/plugin, with everything the installer checks computed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public sealed class Release
{
    public static readonly string PluginFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin");
    public readonly string Version;
    /// <summary>latest.json: schema 1, version, manualSha256 (the archive) and integritySha256 (the ledger).</summary>
    public readonly byte[] Latest;
    /// <summary>The zip, every file under ZenlarixAI-&lt;version&gt;/.</summary>
    public readonly byte[] Archive;

    Release(string version, byte[] latest, byte[] archive)
    {
        Version = version;
        Latest = latest;
        Archive = archive;
    }

    public static string Digest(byte[] data)
    {
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    public static Release Build(string version, string pluginFolder = null)
    {
        var root = pluginFolder ?? PluginFolder;
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .ToDictionary(f => f.Substring(root.Length + 1).Replace('\\', '/'), File.ReadAllBytes);
        var json = new JavaScriptSerializer();
        var manifest = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(files["manifest.json"]));
        manifest["version"] = version;
        files["manifest.json"] = Encoding.UTF8.GetBytes(json.Serialize(manifest));
        // The ledger holds every file's digest, main.js with its placeholder still in place; main.js
        // then gets the ledger's own digest.
        var ledger = Encoding.UTF8.GetBytes(json.Serialize(files.ToDictionary(f => f.Key, f => (object)Digest(f.Value))));
        var integrity = Digest(ledger);
        files["main.js"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(files["main.js"]).Replace("REPLACE_RELEASE_INTEGRITY_DIGEST", integrity));
        files["release-integrity.json"] = ledger;
        byte[] archive;
        using (var buffer = new MemoryStream())
        {
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    using (var entry = zip.CreateEntry("ZenlarixAI-" + version + "/" + file.Key).Open())
                    {
                        entry.Write(file.Value, 0, file.Value.Length);
                    }
                }
            }
            archive = buffer.ToArray();
        }
        var latest = new Dictionary<string, object>
        {
            { "schema", 1 }, { "version", version }, { "manualSha256", Digest(archive) }, { "integritySha256", integrity }
        };
        return new Release(version, Encoding.UTF8.GetBytes(json.Serialize(latest)), archive);
    }
}
