using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class ProgramTests
{
    // The 24-byte header and the manifest, as the README's payload layout gives them.
    private static byte[] Header(string manifest)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        return Encoding.ASCII.GetBytes("itz-u").Concat(new byte[] { 0xE8, 0x9D, 0xE2 })
            .Concat(Encoding.ASCII.GetBytes(bytes.Length.ToString("D16"))).Concat(bytes).ToArray();
    }
    [Fact]
    public void FindExeContentManifest_ChecksEach512KBoundaryButTheFirst()
    {
        var stream = new MemoryStream { Position = 0x100000 };
        stream.Write(Header("ContentSize=42\r\n\r\nOther=x\r\nSetup=dir/setup.sh\r\n"));
        var manifest = Program.FindExeContentManifest(stream)!;
        Assert.Equal(42, manifest.ContentSize);
        Assert.Equal("dir/setup.sh", manifest.Setup);

        stream = new MemoryStream();
        stream.Write(Header("ContentSize=42\r\n"));
        stream.SetLength(0x100000);
        Assert.Null(Program.FindExeContentManifest(stream));
    }
    [Fact]
    public void PackedExecutable_ExtractsPayloadAndRunsSetup()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in new[] { ("setup.sh", "echo ran > done.txt"), ("sub/data.txt", "payload") })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    writer.Write(text);
            archive.CreateEntry("empty/");
        }
        var packed = Path.Combine(AppContext.BaseDirectory, "Packed");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Program"), packed, true);
        using (var stream = new FileStream(packed, FileMode.Open))
        {
            stream.SetLength(0x80000);
            stream.Position = 0x80000;
            stream.Write(Header($"ContentSize={zip.Length}\r\nSetup=setup.sh\r\n"));
            stream.Write(zip.ToArray());
        }

        var temp = Run(packed);
        Assert.Equal("payload", File.ReadAllText(Path.Combine(temp, "Packed/sub/data.txt")));
        Assert.True(Directory.Exists(Path.Combine(temp, "Packed/empty")));
        Assert.Equal("ran\n", File.ReadAllText(Path.Combine(temp, "Packed/done.txt")));

        Assert.Empty(Directory.GetFileSystemEntries(Run(Path.Combine(AppContext.BaseDirectory, "Program"))));
    }
    // Runs the executable with a fresh TMPDIR and stubs/ first on PATH; returns that TMPDIR.
    private static string Run(string executable)
    {
        var temp = Directory.CreateTempSubdirectory().FullName;
        var startInfo = new ProcessStartInfo(executable);
        startInfo.Environment["TMPDIR"] = temp;
        startInfo.Environment["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"))
            + ":" + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(startInfo)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return temp;
    }
}
