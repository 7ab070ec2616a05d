/*
 * Uploads a bounded batch of JSON-lines benchmark samples from a local log to an HTTPS endpoint
 * and records which ones the server accepted, so later flushes skip them. FlushAsync holds an
 * exclusive lock file and loads earlier acknowledgements from a sibling ".acks.jsonl" file. It
 * then reads new unique samples, posts them as one batch, checks the response against what was
 * sent, and rewrites the acknowledgement file through a temporary file. It returns the accepted
 * count, or zero when nothing new is pending.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace VELVEVIO.Shared.Updates.Telemetry;
/// <summary>Idempotent bounded acknowledgement upload over an already authenticated client.</summary>
public static class BenchmarkUploadPump
{
    public static async Task<int> FlushAsync(string jsonl, Uri endpoint, HttpClient authenticatedClient, CancellationToken token = default, int maximumSamples = 32, Action<BenchmarkUploadRejection>? reportRejected = null)
    {
        if(!endpoint.IsAbsoluteUri || endpoint.Scheme != "https" || !string.IsNullOrEmpty(endpoint.UserInfo))throw new ArgumentException("authenticated-https-endpoint-required");
        if(maximumSamples is < 1 or > 100)throw new ArgumentOutOfRangeException(nameof(maximumSamples));
        string path = Path.GetFullPath(jsonl);
        using FileStream guard = new($"{path}.upload.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string acknowledgedPath=path+".acks.jsonl";
        if(new FileInfo(path).Length>8388608||(File.Exists(acknowledgedPath)&&new FileInfo(acknowledgedPath).Length>8388608))throw new IOException("benchmark-log-archive-required");
        Dictionary<string,string> acknowledged=new(StringComparer.Ordinal);
        // Duplicate acknowledgement lines are tolerated only with the same hash; two hashes for
        // one sample id stop the flush.
        if(File.Exists(acknowledgedPath))foreach(string record in await File.ReadAllLinesAsync(acknowledgedPath,token)){BenchmarkUploadAck ack=JsonSerializer.Deserialize<BenchmarkUploadAck>(record)??throw new InvalidDataException("invalid-ack-record");if(!acknowledged.TryAdd(ack.SampleId,ack.PayloadSha256)&&acknowledged[ack.SampleId]!=ack.PayloadSha256)throw new InvalidDataException("ack-payload-conflict");}
        List<BenchmarkUploadItem> items=new();Dictionary<string,string> currentSeen=new(StringComparer.Ordinal);int totalBytes=0;
        using(StreamReader reader=new(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))){
            // Lines beyond maximumSamples collected items stay unread until a later call.
            string?line;while(items.Count<maximumSamples&&(line=await reader.ReadLineAsync(token))is not null){
                if(Encoding.UTF8.GetByteCount(line)>16384)throw new InvalidDataException("sample-too-large");
                using JsonDocument document=JsonDocument.Parse(line);
                string id=document.RootElement.GetProperty("sampleId").GetString()??"";
                if(!Guid.TryParseExact(id,"N",out _)||document.RootElement.GetProperty("schemaVersion").GetInt32()!=1)throw new InvalidDataException("unsupported-sample-identity");
                // The hash covers the exact line text, so an edited line whose id was already
                // acknowledged fails below instead of being skipped or re-sent.
                string hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line)));
                if(acknowledged.TryGetValue(id,out string? acknowledgedHash)){if(acknowledgedHash!=hash)throw new InvalidDataException("acknowledged-sample-changed");continue;}
                // A repeated id with an identical line is skipped, leaving one copy per batch.
                if(!currentSeen.TryAdd(id,hash)){if(currentSeen[id]!=hash)throw new InvalidDataException("sample-id-payload-conflict");continue;}
                byte[] sampleBytes=Encoding.UTF8.GetBytes(line);
                // Each sample is costed at four times its byte length plus 512 against a 500000
                // budget, and the first item is always admitted; a 1000-byte line costs 4512, so
                // 110 such lines would fit, though maximumSamples caps the batch at 100 or fewer.
                if(items.Count > 0 && totalBytes + sampleBytes.Length * 4 + 512 > 500000) break;
                totalBytes += sampleBytes.Length * 4 + 512;
                items.Add(new(id,hash,document.RootElement.Clone(),Convert.ToBase64String(sampleBytes)));
            }
        }
        if(items.Count==0)return 0;
        using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(60));
        using HttpRequestMessage request=new(HttpMethod.Post,endpoint){Content=JsonContent.Create(new BenchmarkUploadBatch(1,items))};
        using HttpResponseMessage response=await authenticatedClient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();
        using Stream body=await response.Content.ReadAsStreamAsync(timeout.Token);using MemoryStream responseBody=new();byte[] responseChunk=new byte[4096];int read;while((read=await body.ReadAsync(responseChunk.AsMemory(),timeout.Token))>0){if(responseBody.Length+read>65536)throw new InvalidDataException("ack-response-too-large");responseBody.Write(responseChunk,0,read);}
        BenchmarkUploadResponse decoded=JsonSerializer.Deserialize<BenchmarkUploadResponse>(responseBody.ToArray(),new JsonSerializerOptions(JsonSerializerDefaults.Web))??throw new InvalidDataException("missing-upload-ack");
        if(decoded.Accepted is null||decoded.Accepted.Count>items.Count)throw new InvalidDataException("invalid-upload-ack");
        HashSet<string> acknowledgedIds=new(StringComparer.Ordinal);
        // Each accepted entry must name a sent sample with its exact hash, and no id may appear
        // twice.
        foreach(BenchmarkUploadAck ack in decoded.Accepted)if(ack is null||!acknowledgedIds.Add(ack.SampleId)||!items.Any(x=>x.SampleId==ack.SampleId&&x.PayloadSha256==ack.PayloadSha256))throw new InvalidDataException("upload-ack-scope-mismatch");
        // Rejections must be unique, not also accepted, match a sent sample, and carry a reason
        // code of at most 128 ASCII letters, digits, hyphens or underscores.
        HashSet<string> rejectedIds=new(StringComparer.Ordinal);foreach(BenchmarkUploadRejection rejection in decoded.Rejected??Array.Empty<BenchmarkUploadRejection>())if(rejection is null||!rejectedIds.Add(rejection.SampleId)||acknowledgedIds.Contains(rejection.SampleId)||!items.Any(x=>x.SampleId==rejection.SampleId)||string.IsNullOrWhiteSpace(rejection.ReasonCode)||rejection.ReasonCode.Length>128||rejection.ReasonCode.Any(x=>!char.IsAsciiLetterOrDigit(x)&&x is not '-'and not '_'))throw new InvalidDataException("upload-rejection-scope-mismatch");
        // Rejected samples are reported but not recorded, so the next flush reads and sends them
        // again.
        foreach(BenchmarkUploadRejection rejection in decoded.Rejected??Array.Empty<BenchmarkUploadRejection>())reportRejected?.Invoke(rejection);
        foreach(BenchmarkUploadAck ack in decoded.Accepted)acknowledged[ack.SampleId]=ack.PayloadSha256;
        string temp=acknowledgedPath+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The whole acknowledgement set goes to a uniquely named temp file, flushed to disk, then
        // moved over the old file; the finally block deletes the temp file if the move did not
        // happen.
        try{using(FileStream output=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){foreach(KeyValuePair<string,string> item in acknowledged)await output.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new BenchmarkUploadAck(item.Key,item.Value))+"\n"),token);output.Flush(true);}File.Move(temp,acknowledgedPath,true);}finally{if(File.Exists(temp))File.Delete(temp);}
        return decoded.Accepted.Count;
    }
}
