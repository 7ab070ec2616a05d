/*
 * Splits a file into fixed-size blocks and hashes each block and the whole file with SHA-256. It
 * also checks that a block list covers a length exactly. CreateAsync reads the file block by block
 * and records each block's index, offset, length and hex hash. It then returns the result through
 * Validate, which uses Hash to check every hash string.
 */
using System.Security.Cryptography;

namespace VELVEVIO.Shared.Updates.Blocks;

public sealed record BlockDescriptor(int Index,long Offset,int Length,string Sha256);
public sealed record BlockManifest(long Length,int BlockBytes,string Sha256,IReadOnlyList<BlockDescriptor> Blocks)
{
    public BlockManifest Validate()
    {
        // Block size must lie between 64 KiB and 16 MiB, and there may be at most 100000 blocks.
        if(Length<=0||BlockBytes<65536||BlockBytes>16777216||Blocks is null||Blocks.Count>100000)
            throw new InvalidDataException("invalid-block-layout");
        Hash(Sha256);
        long expected=0;
        for(int index=0;index<Blocks.Count;index++)
        {
            var block=Blocks[index];
            Hash(block.Sha256);
            // Each block must start where the previous one ended and be full size, except the
            // last. For example, Length 150000 with BlockBytes 65536 allows only 65536, 65536 and
            // 18928.
            if(block.Length<=0||block.Index!=index||block.Offset!=expected||
               block.Length!=Math.Min(BlockBytes,Length-expected))
                throw new InvalidDataException("invalid-block-layout");
            expected=checked(expected+block.Length);
        }
        if(expected!=Length)throw new InvalidDataException("incomplete-block-layout");
        return this;
    }
    internal static void Hash(string value)
    {
        // Uri.IsHexDigit accepts upper and lower case, so either form passes; Convert.ToHexString
        // produces upper case.
        if(value is null||value.Length!=64||!value.All(Uri.IsHexDigit))
            throw new InvalidDataException("invalid-sha256");
    }
    public static async Task<BlockManifest> CreateAsync(string file,
        int blockBytes=4194304,CancellationToken token=default)
    {
        if(blockBytes<65536||blockBytes>16777216)throw new ArgumentOutOfRangeException(nameof(blockBytes));
        using var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read,
            65536,true);
        // Block count is ceiling division: a length of 4194305 with 4194304-byte blocks gives
        // 4194304/4194304+1 = 2 blocks.
        if(input.Length<=0||(input.Length-1)/blockBytes+1>100000)
            throw new InvalidDataException("file-size-limit");
        using var whole=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer=new byte[blockBytes];var descriptors=new List<BlockDescriptor>();long offset=0;
        while(offset<input.Length)
        {
            int length=(int)Math.Min(blockBytes,input.Length-offset);
            // ReadExactlyAsync throws if the file ends before length bytes arrive.
            await input.ReadExactlyAsync(buffer.AsMemory(0,length),token);
            whole.AppendData(buffer,0,length);
            descriptors.Add(new(descriptors.Count,offset,length,Convert.ToHexString(SHA256.HashData(buffer.AsSpan(0,length)))));
            offset+=length;
        }
        return new BlockManifest(offset,blockBytes,Convert.ToHexString(whole.GetHashAndReset()),descriptors).Validate();
    }
}
