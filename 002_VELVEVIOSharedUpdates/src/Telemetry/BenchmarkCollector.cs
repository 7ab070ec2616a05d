/*
 * Stores uploaded benchmark samples on disk in one folder per store and node pair, and reads them
 * back. Both public methods name the folder by the SHA-256 of the length-prefixed pair, so a read
 * sees only samples accepted for the same pair. Each file wraps the original JSON bytes in base64
 * together with their hash. ReadStoredAsync checks the size, hash, file name and embedded identity
 * again before returning the bytes. The per-node quota `maximum` caps both how many files are
 * stored and how many are scanned on read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VELVEVIO.Shared.Updates.Telemetry;

public sealed class BenchmarkCollector {
    private string root;
    private int maximum;
    /// <summary>
    /// Neither argument is validated here. A quota outside 1..10000 makes every AcceptAsync throw,
    /// and makes ReadAsync throw once the folder exists.
    /// </summary>
    public BenchmarkCollector(string rootDirectory, int maximumSamplesPerNode=1000){root=rootDirectory;maximum=maximumSamplesPerNode;}
    public async Task<IReadOnlyList<JsonElement>> ReadAsync(string authenticatedStoreId,string authenticatedNodeId,int maximumRecords=1000,CancellationToken token=default,Func<JsonElement,bool>? include=null){
        if(maximumRecords is<1 or >1000 || string.IsNullOrWhiteSpace(authenticatedStoreId)||authenticatedStoreId.Length>256||string.IsNullOrWhiteSpace(authenticatedNodeId)||authenticatedNodeId.Length>256)throw new ArgumentException("invalid-query-scope");
        // The length prefixes keep pairs distinct: ("ab","c") hashes "2:ab1:c" while ("a","bc")
        // hashes "1:a2:bc".
        var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(authenticatedStoreId.Length+":"+authenticatedStoreId+authenticatedNodeId.Length+":"+authenticatedNodeId)));
        var directory=Path.Combine(Path.GetFullPath(root),key);
        var result=new List<JsonElement>();
        // This returns before the quota check, so an unknown pair yields an empty list even when
        // the quota is invalid.
        if(!Directory.Exists(directory))return result;
        if(maximum is<1 or>10000)throw new ArgumentException("invalid-collector-quota");
        // Only the first `maximum` files in ordinal name order are examined. When `include`
        // rejects some of them, fewer than maximumRecords can come back even if later files would
        // match.
        foreach(var file in Directory.EnumerateFiles(directory,"*.json").OrderBy(x=>x,StringComparer.Ordinal).Take(maximum)){
            // One corrupt stored file throws InvalidDataException and aborts the whole read.
            using var document=JsonDocument.Parse(await ReadStoredAsync(file,token));
            // Clone is required because the document and its root element are disposed at the end
            // of each iteration.
            if(include is null||include(document.RootElement))result.Add(document.RootElement.Clone());
            if(result.Count==maximumRecords)break;
        }
        return result;
    }
    // Stores each sample as <sampleId>.json in the folder ReadAsync reads, wrapping the original
    // bytes with their hash. A repeated sample with the same hash is acknowledged again.
    public async Task<BenchmarkUploadResponse> AcceptAsync(string scope,string nodeId,BenchmarkUploadBatch batch,CancellationToken token=default){
        if(string.IsNullOrWhiteSpace(scope)||scope.Length>256||string.IsNullOrWhiteSpace(nodeId)||nodeId.Length>256||batch is null||batch.SchemaVersion!=1||batch.Samples is null)throw new ArgumentException("invalid-upload-scope");
        if(maximum is<1 or>10000)throw new ArgumentException("invalid-collector-quota");
        var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope.Length+":"+scope+nodeId.Length+":"+nodeId)));
        var directory=Path.Combine(Path.GetFullPath(root),key);
        Directory.CreateDirectory(directory);
        var accepted=new List<BenchmarkUploadAck>();var rejected=new List<BenchmarkUploadRejection>();
        foreach(var item in batch.Samples){
            token.ThrowIfCancellationRequested();
            // Sample ids must be exactly 32 hex digits with no hyphens ("N" format).
            if(item is null||!Guid.TryParseExact(item.SampleId,"N",out _)){rejected.Add(new(item?.SampleId??"","invalid-sample-id"));continue;}
            byte[] body;
            // When OriginalJsonBase64 is present it takes precedence. Otherwise the Payload's raw
            // text is re-encoded as UTF-8.
            try{body=item.OriginalJsonBase64 is null?Encoding.UTF8.GetBytes(item.Payload.GetRawText()):Convert.FromBase64String(item.OriginalJsonBase64);}
            catch(Exception x) when(x is FormatException||x is InvalidOperationException){rejected.Add(new(item.SampleId,"invalid-sample-payload"));continue;}
            var sha=Convert.ToHexString(SHA256.HashData(body));
            if(body.Length>16*1024){rejected.Add(new(item.SampleId,"sample-size-limit"));continue;}
            // ToHexString yields uppercase hex, so the client's hash must be uppercase to match.
            if(sha!=item.PayloadSha256){rejected.Add(new(item.SampleId,"payload-hash-mismatch"));continue;}
            // ReadAsync refuses a stored body whose own sampleId or schema differs, so such a sample is not stored.
            try{using var document=JsonDocument.Parse(body);if(document.RootElement.GetProperty("sampleId").GetString()!=item.SampleId||document.RootElement.GetProperty("schemaVersion").GetInt32()!=1){rejected.Add(new(item.SampleId,"sample-identity-mismatch"));continue;}}
            catch(Exception x) when(x is JsonException||x is KeyNotFoundException||x is InvalidOperationException||x is FormatException){rejected.Add(new(item.SampleId,"invalid-sample-payload"));continue;}
            var path=Path.Combine(directory,item.SampleId+".json");
            // A file already under this id is acknowledged when its hash matches, even if the
            // folder is at quota. A different hash is reported as a conflict.
            if(File.Exists(path)){
                var stored=JsonSerializer.Deserialize<StoredSample>(await File.ReadAllBytesAsync(path,token));
                if(stored?.PayloadSha256==sha)accepted.Add(new(item.SampleId,sha));else rejected.Add(new(item.SampleId,"sample-id-conflict"));
                continue;
            }
            // Temporary files end in ".tmp" and so are not counted toward the quota.
            if(Directory.EnumerateFiles(directory,"*.json").Count()>=maximum){rejected.Add(new(item.SampleId,"collector-quota-exceeded"));continue;}
            // Writing to a unique temporary file and then moving it means readers never see a
            // partly written sample. The two-argument File.Move throws if a concurrent call
            // created the path in between.
            var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            await File.WriteAllBytesAsync(temporary,JsonSerializer.SerializeToUtf8Bytes(new StoredSample(item.SampleId,sha,Convert.ToBase64String(body))),token);
            File.Move(temporary,path);
            accepted.Add(new(item.SampleId,sha));
        }
        return new(accepted,rejected);
    }
    private static async Task<byte[]> ReadStoredAsync(string path,CancellationToken token){
        // The file length is checked before reading, so an oversized file never reaches memory.
        if(new FileInfo(path).Length>24576)throw new InvalidDataException("stored-sample-size-limit");
        try{
            var wrapper=JsonSerializer.Deserialize<StoredSample>(await File.ReadAllBytesAsync(path,token))??throw new InvalidDataException("stored-sample-corrupt");
            // A 16 KiB body encodes to 4*ceil(16384/3)=21848 base64 characters, within the 22000
            // limit. The name check ties each file to the sampleId it claims.
            if(wrapper.OriginalJsonBase64 is null||wrapper.OriginalJsonBase64.Length>22000||wrapper.SampleId!=Path.GetFileNameWithoutExtension(path))throw new InvalidDataException("stored-sample-corrupt");
            byte[] body=Convert.FromBase64String(wrapper.OriginalJsonBase64);
            if(body.Length>16*1024||Convert.ToHexString(SHA256.HashData(body))!=wrapper.PayloadSha256)throw new InvalidDataException("stored-sample-corrupt");
            using(var document=JsonDocument.Parse(body)){
                if(document.RootElement.GetProperty("sampleId").GetString()!=wrapper.SampleId || document.RootElement.GetProperty("schemaVersion").GetInt32()!=1)throw new InvalidDataException("stored-sample-corrupt");
            }
            return body;
        }catch(Exception x) when(x is FormatException||x is System.Text.Json.JsonException||x is KeyNotFoundException||x is InvalidOperationException){throw new InvalidDataException("stored-sample-corrupt",x);}
    }
    private sealed record StoredSample(string SampleId,string PayloadSha256,string OriginalJsonBase64);
}
