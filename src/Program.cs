using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // The running executable's own file is scanned for an embedded manifest.
        var exePath = Process.GetCurrentProcess().MainModule!.FileName;
        using var exeStream = File.OpenRead(exePath);
        var manifest = FindExeContentManifest(exeStream);
        // Null means no signature was found at any 512KB boundary before a read came up short, so
        // nothing is extracted.
        if (manifest is null) // self-contained / regular executable
            return;
        // Files extract to a temp folder named after the executable without its extension, so
        // app.exe unpacks into <temp>/app.
        var extractDirectory = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(exePath));
        Directory.CreateDirectory(extractDirectory);
        // The manifest read leaves the stream just past the manifest, and that stream is wrapped
        // together with ContentSize.
        using (var archive = new ZipArchive(new ZipStream(exeStream, manifest.ContentSize)))
        {
            foreach (var entry in archive.Entries)
            {
                var outputPath = Path.Combine(extractDirectory, entry.FullName);
                // An entry counts as a directory when its name ends in a slash or backslash, or
                // when its external attributes carry the Directory flag.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') || ((FileAttributes)entry.ExternalAttributes).HasFlag(FileAttributes.Directory))
                    Directory.CreateDirectory(outputPath);
                else
                {
                    // Parent folders are created first because an entry's folder may not appear as
                    // its own entry.
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                    using var entryFileStream = File.Create(outputPath);
                    using var entryStream = entry.Open();
                    await entryStream.CopyToAsync(entryFileStream);
                }
            }
        }
        // Setup is resolved inside the extraction folder, and setup's own folder becomes the
        // working directory.
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(Path.Combine(extractDirectory, manifest.Setup)),
            FileName = Path.Combine(extractDirectory, manifest.Setup),
        };
        if (OperatingSystem.IsWindows())
            startInfo.LoadUserProfile = true;
        Process.Start(startInfo)!.WaitForExit();
    }
    /// <summary>
    /// The search stops at the first boundary whose 24-byte header starts with the signature, and
    /// returns null once a read returns fewer than 24 bytes.
    /// </summary>
    internal static SFXManifest? FindExeContentManifest(Stream stream) // forward-only (unindexed) search of the manifest with 512KB (0.5MB) steps
    {
        var manifest = new SFXManifest();
        var buffer = new byte[24];
        bool hasManifest = false;
        long offset = 0;
        do
        {
            offset += 0x80000; // 512KB (0.5MB)
            stream.Seek(offset, SeekOrigin.Begin);
            if (stream.Read(buffer, 0, buffer.Length) == buffer.Length)
            {
                // A mismatch in the eight signature bytes moves the search to the next boundary.
                if (!(buffer[0] == 'i' && buffer[1] == 't' && buffer[2] == 'z' && buffer[3] == '-' && buffer[4] == 'u' && buffer[5] == 232 && buffer[6] == 157 && buffer[7] == 226))
                    continue;
                hasManifest = true;
            }
            break;
        } while (true);
        if (!hasManifest)
            return null;
        // Header bytes 8 to 23 hold the manifest length as 16 ASCII characters.
        var manifestLength = Convert.ToInt32(Encoding.ASCII.GetString(buffer, 8, 16));
        var metadataBuffer = new byte[manifestLength];
        stream.Read(metadataBuffer, 0, manifestLength);
        // Only ContentSize= and Setup= lines are used, a later duplicate overwrites an earlier
        // one, and other lines are ignored.
        foreach (var line in Encoding.UTF8.GetString(metadataBuffer).Split("\r\n"))
            if (!string.IsNullOrEmpty(line))
            {
                if (line.StartsWith("ContentSize="))
                    manifest.ContentSize = Convert.ToInt64(line["ContentSize=".Length..]);
                else if (line.StartsWith("Setup="))
                    manifest.Setup = line["Setup=".Length..];
            }
        return manifest;
    }
}

internal class SFXManifest
{
    public long ContentSize { get; set; }
    public string? Setup { get; set; }
}
