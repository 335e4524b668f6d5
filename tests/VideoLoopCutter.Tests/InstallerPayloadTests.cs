using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace VideoLoopCutter.Tests;

/// <summary>
/// Reads the built installer (the solution is built before the tests run) and checks that the
/// payload SetupWindow extracts is embedded under its exact name, with the editor at the zip root.
/// </summary>
public sealed class InstallerPayloadTests
{
    [Fact]
    public void InstallerEmbedsTheEditorAtThePayloadRoot()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "FentetroVideo.sln")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("FentetroVideo.sln");
        }

        var installer = Directory.GetFiles(Path.Combine(root, "ElreNex", "bin"), "ElreNex.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .First();
        using var peReader = new PEReader(File.OpenRead(installer));
        var metadata = peReader.GetMetadataReader();
        var resource = metadata.ManifestResources
            .Select(metadata.GetManifestResource)
            .Single(item => metadata.GetString(item.Name) == "ElreNex.Payload.installer_payload_final.zip");

        // A managed resource is stored as a 4-byte length followed by its bytes.
        var resources = peReader.PEHeaders.CorHeader!.ResourcesDirectory;
        var reader = peReader.GetSectionData(resources.RelativeVirtualAddress + (int)resource.Offset).GetReader();
        var bytes = reader.ReadBytes(reader.ReadInt32());
        using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var entries = archive.Entries.Select(entry => entry.FullName).ToList();

        Assert.Contains("VideoLoopCutter.exe", entries);
        Assert.Contains("VideoLoopCutter.dll", entries);
    }
}
