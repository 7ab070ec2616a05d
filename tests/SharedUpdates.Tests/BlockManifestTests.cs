using VELVEVIO.Shared.Updates.Blocks;
using Xunit;

namespace SharedUpdates.Tests;

public class BlockManifestTests
{
    [Fact]
    public async Task ManifestCoversTheFileInContiguousBlocks()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, new byte[150000]);
            var manifest = await BlockManifest.CreateAsync(file, 65536);
            Assert.Equal(new[] { 65536, 65536, 18928 }, manifest.Blocks.Select(b => b.Length));
        }
        finally { File.Delete(file); }
    }
}
