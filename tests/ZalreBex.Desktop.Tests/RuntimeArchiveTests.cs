/*
 * Covers unpacking the runtime archive and the disk-space rules around it. Archive builds a
 * gzip-compressed PAX tar in which each entry holds its own name. ExtractAsync must write only the
 * named root's files and refuse escaping paths. DiskSpace's estimate, check and disk-full
 * detection are pinned with injected free-space readings.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Tests;

[Collection(ProcessStateCollection.Name)]
public class RuntimeArchiveTests
{
    private static string Archive(params string[] names)
    {
        var path = Path.Combine(TestData.Folder(), "python.tar.gz");
        // Declared in this order, the tar writer is disposed before the gzip stream, so the end of
        // the archive is compressed before gzip closes the file.
        using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
        using var tar = new TarWriter(gzip, TarEntryFormat.Pax);
        foreach (var name in names)
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name)
            {
                DataStream = new MemoryStream(Encoding.UTF8.GetBytes(name)),
            });
        }
        return path;
    }

    [Fact]
    public async Task ExtractWritesTheRootsFilesExceptSkippedOnes()
    {
        var destination = Path.Combine(TestData.Folder(), "staging");
        var archive = Archive("python/python.exe", "python/Lib/os.py", "python/Lib/test/x.py",
            "python/DLLs/tk86t.dll", "other/python.exe", "python-extra/y.txt");

        await DeviceSupportRuntime.ExtractAsync(archive, destination, "python");

        var written = Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(destination, file).Replace('\\', '/')).Order();
        // The python/ prefix is stripped, and Lib/test and DLLs/tk86t.dll are skipped. other/ and
        // python-extra/ are not under the root, even though python-extra only starts with its
        // name.
        Assert.Equal(new[] { "Lib/os.py", "python.exe" }, written);
        Assert.Equal("python/python.exe", File.ReadAllText(Path.Combine(destination, "python.exe")));
    }

    [Theory]
    [InlineData("python/../evil.txt")]
    [InlineData("python/../staging-sibling/evil.txt")] // shares the destination's name as a prefix
    public async Task ExtractRefusesAnEntryOutsideTheDestination(string entry)
    {
        var folder = TestData.Folder();
        var archive = Archive(entry);

        await Assert.ThrowsAsync<InvalidDataException>(
            () => DeviceSupportRuntime.ExtractAsync(archive, Path.Combine(folder, "staging"), "python"));
        // No evil.txt exists anywhere under the folder, so the refusal came before any write.
        Assert.Empty(Directory.EnumerateFiles(folder, "evil.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public void RequiredSpaceAddsTheDownloadAndHasAFloor()
    {
        const long mb = 1_000_000;
        // A 100 MB archive needs 1000 MB of room, plus 100 MB more when it still has to be
        // downloaded; a 1 MB archive falls to the 400 MiB floor.
        Assert.Equal(100 * mb + 1000 * mb, DiskSpace.Required(100 * mb, downloading: true));
        Assert.Equal(1000 * mb, DiskSpace.Required(100 * mb, downloading: false));
        Assert.Equal(400L * 1024 * 1024, DiskSpace.Required(mb, downloading: false));
    }

    [Fact]
    public void EnsureThrowsOnlyWhenTheFreeSpaceIsKnownToBeShort()
    {
        var saved = DiskSpace.FreeBytes;
        try
        {
            // With 99 bytes free, needing 100 throws and needing exactly 99 passes; an unknown
            // (null) reading never throws, even for long.MaxValue.
            DiskSpace.FreeBytes = _ => 99;
            var error = Assert.Throws<DiskFullException>(() => DiskSpace.Ensure("/data", 100));
            Assert.True(DiskSpace.IsDiskFull(error));
            DiskSpace.Ensure("/data", 99);
            DiskSpace.FreeBytes = _ => null;
            DiskSpace.Ensure("/data", long.MaxValue);
        }
        finally
        {
            DiskSpace.FreeBytes = saved;
        }
    }

    [Fact]
    public void DiskFullIsRecognisedFromTheWin32Code()
    {
        // An IOException counts in both its HRESULT form and its bare code; a different HRESULT,
        // or the same number on another exception type, does not.
        Assert.True(DiskSpace.IsDiskFull(new IOException("full", unchecked((int)0x80070070))));
        Assert.True(DiskSpace.IsDiskFull(new IOException("full", 28)));
        Assert.False(DiskSpace.IsDiskFull(new IOException("sharing violation", unchecked((int)0x80070020))));
        Assert.False(DiskSpace.IsDiskFull(new InvalidOperationException("28") { HResult = 28 }));
    }
}
