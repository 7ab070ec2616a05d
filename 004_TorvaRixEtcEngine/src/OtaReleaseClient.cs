/*
 * Gates an in-place update of a utility or of the core launcher on two local conditions: there is
 * no manual-stop marker under the state root, and no running process has an executable that is one
 * of the files to be replaced. The Demand methods report a blocked state by throwing IOException
 * and return normally when clear. WaitForCoreLauncherAsync repeats both checks for up to 60
 * seconds. Every process check goes through DemandPathsQuiescent, which admits one query at a
 * time. The records carry a locally staged update candidate, its core release, its status and a
 * preview with a manifest hash.
 */
using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.ComponentModel; using System.Diagnostics; using System.Drawing; using System.IO.Compression; using System.IO.Pipes; using System.Linq; using System.Media; using System.Net; using System.Net.Http; using System.Net.Http.Json; using System.Security.Principal; using System.Text; using System.Text.Json; using System.Text.Json.Serialization; using System.Text.RegularExpressions; using System.Globalization; using System.Runtime.InteropServices; using System.IO; using System.Security.Cryptography; using System.Text.Encodings.Web; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; using VELVEVIO.Shared.Updates;
namespace TorvaRix.EtcEngine;
public static class UtilityUpdateNativePolicy
{
    public static void DemandNoManualStop(string stateRoot)
    {
        var marker=Path.Combine(stateRoot,"local-operations","stop-request.json"); ManualUtilityUpdate.CheckPath(marker);
        // Only a missing file or a missing directory counts as no stop requested; any other
        // failure to read the attributes, such as access denied, propagates instead of being read
        // as clear.
        try { File.GetAttributes(marker); } catch (FileNotFoundException) { return; } catch (DirectoryNotFoundException) { return; }
        throw new IOException("manual-stop-preserved; explicit start/review required");
    }

    /// <summary>Non-bypassable ETC-scoped close boundary for replacing ETCLauncher.exe itself.</summary>
    public static void DemandCoreLauncherQuiescent(string root)
    {
        // Only our fixed EXEs; no editors, shells, folders or registered .etc associations.
        DemandPathsQuiescent(new[]{Path.GetFullPath(Path.Combine(root,"ETCLauncher.exe")),Path.GetFullPath(Path.Combine(root,"ETCAgentUpdater.exe"))},"WaitingForQuiesce: 관리 창/편집기를 사용자가 닫은 뒤 같은 후보를 명시적으로 다시 요청하세요. 다른 사용자 세션을 종료하지 않았습니다.");
    }

    public static async Task WaitForCoreLauncherAsync(string root,string stateRoot,Func<CancellationToken,Task> progress,CancellationToken ct=default)
    {
        // The linked source caps waiting and progress calls at 60 seconds, while the caller's own
        // token stays separate so the catch filter can tell a timeout from a caller cancellation.
        using var budget=CancellationTokenSource.CreateLinkedTokenSource(ct); budget.CancelAfter(TimeSpan.FromSeconds(60));
        DateTimeOffset lastReport=DateTimeOffset.MinValue;
        try
        {
            while(true)
            {
                ct.ThrowIfCancellationRequested();
                // This sits outside the inner try, so a stop marker written during the wait ends
                // the loop with its own IOException instead of being retried.
                DemandNoManualStop(stateRoot);
                try { DemandCoreLauncherQuiescent(root); return; }
                catch(IOException)
                {
                    // Because lastReport starts at MinValue, the first blocked attempt reports at
                    // once. With 2-second delays, later reports come about every 6 seconds (0, 6,
                    // 12…), since 4 seconds is not more than 5.
                    if(DateTimeOffset.UtcNow-lastReport>TimeSpan.FromSeconds(5)){ await progress(budget.Token); lastReport=DateTimeOffset.UtcNow; }
                    await Task.Delay(TimeSpan.FromSeconds(2),budget.Token);
                }
            }
        }
        catch(OperationCanceledException) when(!ct.IsCancellationRequested){ throw new IOException("WaitingForQuiesce: 관리 창/편집기 종료를 60초 안에 확인하지 못했습니다. 원 작업은 보존했으며 명시적인 재시도가 필요합니다."); }
    }

    public static void DemandQuiescent(string root, ManualUtilityUpdate.Manifest release)
    {
        // Only manifest entries ending in .exe (any case, so Tool.EXE counts) are checked, each
        // resolved under root and the release's utility folder.
        var targets=release.Files.Where(f=>f.Name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)).Select(f=>Path.GetFullPath(Path.Combine(root,release.Utility,f.Name))).ToArray();
        DemandPathsQuiescent(targets,"utility-running-close-explicitly; no forced termination");
    }

    /// <summary>
    /// The value is 1 while a query runs and 0 otherwise. Only the query's finally resets it, so
    /// after a timeout it stays set until that query ends, and calls made meanwhile fail at once.
    /// </summary>
    private static int processQueryInFlight;
    private static void DemandPathsQuiescent(string[] targets, string blocked)
    {
        // Bounded owner-identity query. No CloseMainWindow/Kill API reachable.
        if(Interlocked.CompareExchange(ref processQueryInFlight,1,0)!=0)throw new IOException("utility-owner-query-already-inflight");
        // Processes are matched by file name first, then by full path. A process whose path or
        // start time can't be read, or whose path is null, counts as blocking rather than as
        // unrelated. The query has a thread of its own: Task.Run from a pool thread would queue it
        // on that thread's local queue, which the pool serves only once its global queue is empty.
        var query=Task.Factory.StartNew(()=>{try{foreach(string target in targets){foreach(var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target))){using(p){
            // StartTime is read only to prove the process can be inspected; its value is
            // discarded.
            string? path;try{path=p.MainModule?.FileName;_=p.StartTime.ToUniversalTime().Ticks;}catch{throw new IOException(blocked+" owner-unknown");}
            if(path==null||path.Equals(target,StringComparison.OrdinalIgnoreCase))throw new IOException(blocked);
        }}}}finally{Interlocked.Exchange(ref processQueryInFlight,0);}},CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
        // Wait throws AggregateException when the query faulted, and that is unwrapped into an
        // IOException with the cause kept as the inner exception. A timed-out query is not
        // stopped.
        try{if(!query.Wait(TimeSpan.FromSeconds(3)))throw new IOException(blocked+" owner-query-timeout");query.GetAwaiter().GetResult();}catch(AggregateException ex){throw new IOException(blocked,ex.InnerException);}
    }
}

/// <summary>
/// SchemaVersion defaults to 1 when not supplied.
/// </summary>
public sealed record LocalCoreCandidate(
    string Product,
    string Version,
    string LauncherVersion,
    string UpdaterVersion,
    string ReleaseId,
    string Channel,
    string CoreProtocol,
    string CoreInstallProtocol,
    CoreTransferFile[] Files,
    int SchemaVersion = 1);

public sealed record LocalUpdateCandidate(
    int SchemaVersion,
    string SourceFreezeSha256,
    string ReleaseSha256,
    string Product,
    ManualUtilityUpdate.Manifest Release,
    LocalCoreCandidate CoreRelease,
    Dictionary<string,JsonElement> BlockManifests);

/// <summary>
/// Only OperationId and Status are required; every other field defaults to null.
/// </summary>
public sealed record LocalCandidateStatus(
    string OperationId,
    string Status,
    string? ReleaseSha256=null,
    string? Message=null,
    string? CommandStatus=null,
    string? Outcome=null,
    string? FailureCode=null);

public sealed record LocalCandidatePreview(string Path,string ManifestSha256,LocalUpdateCandidate Candidate);
