/*
 * Gives block-level access to one file laid out by a BlockManifest and checks each block against
 * its SHA-256 hex hash on read and on write. VerifiedBlockFile owns the FileStream and a one-slot
 * semaphore. The semaphore serializes each seek-then-read, seek-then-write and whole-file hash,
 * because they all share one stream position. VerifiedBlockProvider copies verified blocks to
 * streams, running up to four copies at once, but the file's gate still runs their reads one at a
 * time.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Threading;
namespace VELVEVIO.Shared.Updates.Blocks;
public sealed class VerifiedBlockFile:IDisposable{
 readonly FileStream file;readonly BlockManifest manifest;readonly bool readOnly;
 /// <summary>
 /// Compares lengths, block size and the whole-file hash, then each block position by position,
 /// ignoring case in hashes. The count check runs first, so the indexed lookups stay in range.
 /// </summary>
 public void RequireLayout(BlockManifest expected){expected.Validate();if(expected.Length!=manifest.Length||expected.BlockBytes!=manifest.BlockBytes||!string.Equals(expected.Sha256,manifest.Sha256,StringComparison.OrdinalIgnoreCase)||expected.Blocks.Count!=manifest.Blocks.Count||expected.Blocks.Where((block,index)=>block.Index!=manifest.Blocks[index].Index||block.Offset!=manifest.Blocks[index].Offset||block.Length!=manifest.Blocks[index].Length||!string.Equals(block.Sha256,manifest.Blocks[index].Sha256,StringComparison.OrdinalIgnoreCase)).Any())throw new InvalidDataException("file-manifest-scope-mismatch");}
 readonly SemaphoreSlim gate=new(1);
 /// <summary>
 /// Copies the block list so that later changes to the caller's list can't shift offsets. A
 /// writable open of an empty file presizes it to the manifest length. Any other length mismatch
 /// disposes the stream and throws.
 /// </summary>
 public VerifiedBlockFile(string path,BlockManifest manifest,bool readOnly=false){manifest.Validate();this.manifest=manifest with{Blocks=manifest.Blocks.ToArray()};this.readOnly=readOnly;file=new FileStream(path,readOnly?FileMode.Open:FileMode.OpenOrCreate,readOnly?FileAccess.Read:FileAccess.ReadWrite,FileShare.Read,64*1024,true);try{if(file.Length==0&&!readOnly)file.SetLength(manifest.Length);else if(file.Length!=manifest.Length)throw new InvalidDataException("existing-file-length-conflict");}catch{file.Dispose();throw;}}
 /// <summary>
 /// A hash mismatch returns false instead of throwing. The buffer may be longer than the block, but
 /// only its first block.Length bytes are filled and hashed.
 /// </summary>
 public async Task<bool> ReadVerifiedAsync(int index,Memory<byte> buffer,CancellationToken token=default){var block=manifest.Blocks[index];if(buffer.Length<block.Length)throw new ArgumentException("buffer-too-small");await gate.WaitAsync(token);try{file.Position=block.Offset;await file.ReadExactlyAsync(buffer.Slice(0,block.Length),token);return string.Equals(Convert.ToHexString(SHA256.HashData(buffer.Span[..block.Length])),block.Sha256,StringComparison.OrdinalIgnoreCase);}finally{gate.Release();}}
 public Task WriteVerifiedAsync(int index,ReadOnlyMemory<byte> bytes,CancellationToken token=default)=>WriteVerifiedObservedAsync(index,bytes,null,token);
 /// <summary>
 /// Length and hash are checked before the gate is taken, so rejected bytes never reach the file.
 /// beforeDurableWrite runs inside the gate, just before the write.
 /// </summary>
 internal async Task WriteVerifiedObservedAsync(int index,ReadOnlyMemory<byte> bytes,Action? beforeDurableWrite,CancellationToken token){if(readOnly)throw new InvalidOperationException("immutable-provider-cannot-write");var block=manifest.Blocks[index];
  if(bytes.Length!=block.Length||!string.Equals(Convert.ToHexString(SHA256.HashData(bytes.Span)),block.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("block-hash-mismatch");
  await gate.WaitAsync(token);try{beforeDurableWrite?.Invoke();file.Position=block.Offset;await file.WriteAsync(bytes,token);file.Flush(true);}finally{gate.Release();}}
 /// <summary>
 /// Runs under the gate so that no block write can interleave with the hash. Throws if the hash
 /// does not match.
 /// </summary>
 public async Task VerifyCompleteAsync(CancellationToken token=default){await gate.WaitAsync(token);try{file.Position=0;if(!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file,token)),manifest.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("whole-hash-mismatch");}finally{gate.Release();}}
 public void Dispose(){file.Dispose();gate.Dispose();}
}
public sealed class VerifiedBlockProvider{readonly SemaphoreSlim slots;
 readonly VerifiedBlockFile source;readonly BlockManifest manifest;
 /// <summary>
 /// RequireLayout makes this manifest match the file's, so each index names the same block in both.
 /// </summary>
 public VerifiedBlockProvider(VerifiedBlockFile source,BlockManifest manifest,int maximumConcurrentReads=1){if(maximumConcurrentReads<1||maximumConcurrentReads>4)throw new ArgumentOutOfRangeException(nameof(maximumConcurrentReads));source.RequireLayout(manifest);this.source=source;this.manifest=manifest.Validate() with{Blocks=manifest.Blocks.ToArray()};slots=new(maximumConcurrentReads);}
 /// <summary>
 /// A block that fails its hash returns false, and nothing is written to destination.
 /// </summary>
 public async Task<bool> TryCopyAsync(int index,Stream destination,CancellationToken token=default){if(index<0||index>=manifest.Blocks.Count)throw new ArgumentOutOfRangeException(nameof(index));await slots.WaitAsync(token);try{var block=manifest.Blocks[index];var buffer=new byte[block.Length];if(!await source.ReadVerifiedAsync(index,buffer,token))return false;await destination.WriteAsync(buffer,token);return true;}finally{slots.Release();}}}
