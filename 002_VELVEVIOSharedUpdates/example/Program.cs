/*
 * Sets up a temporary work directory that holds both the published blocks and the received copy,
 * serves that published directory over loopback, downloads into the work directory, then compares
 * bytes and deletes the directory. The exit code is 2 for wrong usage, 0 when the copies match and
 * 1 otherwise.
 */
using System.Net;
using System.Net.Sockets;
using VELVEVIO.Shared.Updates.Blocks;

// Publishes a file as hashed blocks with a manifest, serves the blocks from a loopback HTTP listener,
// then receives them block by block into a verified block file whose whole hash is checked at the end.
if (args.Length != 1) { Console.Error.WriteLine("usage: mono Example.exe <file>"); return 2; }
var work = Path.Combine(Path.GetTempPath(), "velvevio-example-" + Guid.NewGuid().ToString("N"));
var published = Path.Combine(work, "published");
var package = await BlockPublishPreparation.PrepareAsync(args[0], published, blockBytes: 65536);
Console.WriteLine($"manifest: {package.Manifest.Length} bytes in {package.Manifest.Blocks.Count} blocks, sha256 {package.Manifest.Sha256}");

// Binding port 0 lets the system pick a free loopback port, which is read back and then released
// for HttpListener to take.
var free = new TcpListener(IPAddress.Loopback, 0);
free.Start();
var origin = new Uri($"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/");
free.Stop();
using var listener = new HttpListener();
listener.Prefixes.Add(origin.AbsoluteUri);
listener.Start();
_ = Task.Run(async () =>
{
    while (listener.IsListening)
    {
        var context = await listener.GetContextAsync();
        // Only the last path segment of the request is used, so each request maps to a file
        // directly inside the published directory.
        var bytes = File.ReadAllBytes(Path.Combine(published, Path.GetFileName(context.Request.Url.AbsolutePath)));
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        context.Response.Close();
    }
});

var target = Path.Combine(work, "received.bin");
using (var file = new VerifiedBlockFile(target, package.Manifest))
{
    // The other overloads default to HTTPS only, so plain HTTP to this exact origin has to be
    // allowed explicitly.
    var fetched = await VerifiedBlockDownload.ReceiveAsync(new HttpClient(), package.Manifest, file,
        block => new Uri(origin, BlockPublishPreparation.BlockFileName(block.Index)), BlockTransportPolicy.AllowExactHttpOrigin(origin),
        observe: (block, _) => { Console.WriteLine($"block {block.Index}: {block.Length} bytes verified and stored"); return Task.CompletedTask; });
    Console.WriteLine($"received {fetched} blocks over {origin}; whole-file sha256 verified");
}
var same = File.ReadAllBytes(target).SequenceEqual(File.ReadAllBytes(args[0]));
Console.WriteLine(same ? "received copy equals the source" : "received copy differs from the source");
listener.Stop();
Directory.Delete(work, true);
return same ? 0 : 1;
