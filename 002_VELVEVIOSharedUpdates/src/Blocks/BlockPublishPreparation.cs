/*
 * Writes a source file into a new directory as numbered block files plus a JSON manifest. It
 * returns the manifest, the SHA-256 of the manifest's bytes and its path. The directory must not
 * exist beforehand. A lock file opened with no sharing is held while blocks are written. Each
 * block is hashed, written and flushed before its descriptor is recorded. The manifest goes to a
 * pending file and is moved into place last.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record PreparedBlockPackage(BlockManifest Manifest,string ManifestSha256,string ManifestPath);

public static class BlockPublishPreparation
{
    public static async Task<PreparedBlockPackage> PrepareAsync(string sourceFile,string newDirectory,
        int blockBytes=4194304,CancellationToken token=default)
    {
        if(blockBytes<65536||blockBytes>16777216)throw new ArgumentOutOfRangeException(nameof(blockBytes));
        string root=Path.GetFullPath(newDirectory);
        // Refusing an existing path means files from an earlier run can never mix with this one.
        if(Directory.Exists(root)||File.Exists(root))
            throw new IOException("immutable-preparation-directory-exists");
        using var source=new FileStream(sourceFile,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);
        if(source.Length<=0||(source.Length-1)/blockBytes+1>100000)
            throw new InvalidDataException("file-size-limit");
        Directory.CreateDirectory(root);
        using var preparationLock=new FileStream(Path.Combine(root,".prepare.lock"),FileMode.CreateNew,
            FileAccess.ReadWrite,FileShare.None);
        using var whole=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer=new byte[blockBytes];var descriptors=new List<BlockDescriptor>();long offset=0;
        while(offset<source.Length)
        {
            int length=(int)Math.Min(blockBytes,source.Length-offset);
            await source.ReadExactlyAsync(buffer.AsMemory(0,length),token);
            string hash=Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0,length)));
            whole.AppendData(buffer,0,length);
            int index=descriptors.Count;
            // CreateNew throws if a block file of that name already exists instead of overwriting
            // it.
            using(var output=new FileStream(Path.Combine(root,BlockFileName(index)),FileMode.CreateNew,
                FileAccess.Write,FileShare.None,65536,true))
            {
                await output.WriteAsync(buffer.AsMemory(0,length),token);
                // Flush(true) asks the OS to write through to disk before the block counts as
                // recorded.
                output.Flush(true);
            }
            descriptors.Add(new(index,offset,length,hash));
            offset+=length;
        }
        var manifest=new BlockManifest(offset,blockBytes,Convert.ToHexString(whole.GetHashAndReset()),descriptors).Validate();
        // Web defaults give camelCase property names, so the returned hash matches exactly these
        // bytes.
        byte[] manifestBytes=JsonSerializer.SerializeToUtf8Bytes(manifest,new JsonSerializerOptions(JsonSerializerDefaults.Web));
        string manifestPath=Path.Combine(root,"block-manifest.json");
        string temporary=manifestPath+".pending";
        using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))
        {
            await output.WriteAsync(manifestBytes,token);
            output.Flush(true);
        }
        token.ThrowIfCancellationRequested();
        // The rename happens only after the pending file is flushed, so block-manifest.json
        // appears only with complete content.
        File.Move(temporary,manifestPath);
        return new(manifest,Convert.ToHexString(SHA256.HashData(manifestBytes)),manifestPath);
    }

    public static string BlockFileName(int index)
    {
        if(index<0||index>=100000)throw new ArgumentOutOfRangeException(nameof(index));
        // D6 pads the index to six digits, e.g. 42 gives block-000042.bin; the 100000 bound keeps
        // every name at six digits.
        return $"block-{index:D6}.bin";
    }
}
