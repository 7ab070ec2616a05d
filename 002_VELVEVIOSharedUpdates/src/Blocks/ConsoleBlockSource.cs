/*
 * Splits a file into fixed-size blocks and builds a manifest holding a SHA-256 hash for each block
 * and one for the whole file. It then serves reads of single blocks from the same open handle,
 * checking each one again. OpenAsync is the only way to get an instance. ReadAsync serializes
 * position changes through the gate, and DisposeAsync releases both the stream and the gate.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

// Holds one open file handle and serializes range reads to avoid concurrent file access.
public sealed class ConsoleBlockSource : IAsyncDisposable
{
    private readonly FileStream input; private readonly SemaphoreSlim gate = new(1,1); public BlockManifest Manifest { get; }
    private ConsoleBlockSource(FileStream input,BlockManifest manifest){this.input=input;Manifest=manifest;}
    /// <summary>
    /// blockBytes must be between 64 KiB and 16 MiB, and the file must be non-empty with at most
    /// 100000 blocks. For example, 10,000,000 bytes at the default 4,194,304 gives
    /// (9,999,999/4,194,304)+1 = 3 blocks of 4194304, 4194304 and 1611392 bytes. The stream is
    /// disposed on any failure before rethrowing.
    /// </summary>
    public static async Task<ConsoleBlockSource> OpenAsync(string path,int blockBytes=4194304,CancellationToken token=default){if(blockBytes<65536||blockBytes>16777216)throw new ArgumentOutOfRangeException(nameof(blockBytes));var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);try{long length=input.Length;if(length<=0||(length-1)/blockBytes+1>100000)throw new InvalidDataException("file-size-limit");var buffer=new byte[blockBytes];var blocks=new List<BlockDescriptor>();using var whole=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);long offset=0;while(offset<length){int count=(int)Math.Min(blockBytes,length-offset);await input.ReadExactlyAsync(buffer.AsMemory(0,count),token);whole.AppendData(buffer,0,count);blocks.Add(new BlockDescriptor(blocks.Count,offset,count,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buffer.AsSpan(0,count)))));offset+=count;}var manifest=new BlockManifest(length,blockBytes,Convert.ToHexString(whole.GetHashAndReset()),blocks.AsReadOnly()).Validate();return new ConsoleBlockSource(input,manifest);}catch{await input.DisposeAsync();throw;}}
    /// <summary>
    /// The buffer must hold the whole block. The gate keeps the shared stream position from
    /// changing between the seek and the read. A changed file length or a hash mismatch (compared
    /// case-insensitively) throws "source-changed" instead of returning stale bytes.
    /// </summary>
    public async Task<int> ReadAsync(int index,Memory<byte> buffer,CancellationToken token=default){var block=Manifest.Blocks[index];if(buffer.Length<block.Length)throw new ArgumentException("buffer-too-small");await gate.WaitAsync(token);try{if(input.Length!=Manifest.Length)throw new InvalidDataException("source-changed");input.Position=block.Offset;await input.ReadExactlyAsync(buffer[..block.Length],token);if(!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buffer.Span[..block.Length])),block.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("source-changed");return block.Length;}finally{gate.Release();}}
    public async ValueTask DisposeAsync(){await input.DisposeAsync();gate.Dispose();}
}
