/*
 * Records the result of one installer run as a small JSON file named by its operation id, in a
 * machine-wide outbox. Save checks the outcome for internal consistency and refuses to write while
 * the outbox is over its file-count or size limits. It holds an exclusive outbox lock and then a
 * per-operation lock, and it merges with any earlier record for the same operation. Failure builds
 * the final outcome of a run that threw.
 */
using System.Net; using System.Net.Http; using System.Security.Cryptography; using System.Security.Principal;
using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
using TorvaRix.EtcEngine;
namespace TorvaRix.EtcAgentUpdater;
/// <summary>
/// ReportState starts as "pending", and Save rejects any outcome whose CentralApprovalConfirmed is
/// set.
/// </summary>
internal sealed record InstallerOutcome(string OperationId,string Phase,string EtcRoot,bool StartAgent,DateTimeOffset StartedAt,DateTimeOffset? FinishedAt=null,bool FilesInstalled=false,bool LocalReady=false,string? ReasonCode=null,string ReportState="pending",bool CentralApprovalConfirmed=false,bool RecoveryVerified=false,string? ExistingDeviceId=null);
internal static class InstallerOutcomeOutbox
{
    internal static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"TorvaRix","ETCAgent","installer-outcomes");
    internal static void Save(InstallerOutcome value,string? directory=null,Action<string>? protect=null)
    {
        // The record is valid only if all of these hold: the id is a 32-digit "N" GUID, and the
        // phase is started, installed or failed. A started outcome has no finish time and no file
        // or ready flags. Any other phase needs FinishedAt. Installed needs FilesInstalled, and
        // LocalReady always needs FilesInstalled.
        if(!Guid.TryParseExact(value.OperationId,"N",out _)||value.CentralApprovalConfirmed||value.Phase is not "started" and not "installed" and not "failed"||
            (value.LocalReady&&!value.FilesInstalled)||(value.Phase=="started"&&(value.FinishedAt is not null||value.FilesInstalled||value.LocalReady))||(value.Phase!="started"&&value.FinishedAt is null)||(value.Phase=="installed"&&!value.FilesInstalled))throw new InvalidDataException("installer-outcome-invalid");
        // Only the default outbox gets the device id hint, read from the outbox's parent state
        // folder.
        if(directory is null)value=value with{ExistingDeviceId=InstallerOutcomeReporting.ExistingDeviceId(Path.GetDirectoryName(Root)!)};
        directory??=Root;CoreInstaller.Root(directory);(protect??AgentUpdateReceipts.ProtectDirectory)(directory);if(File.Exists(Path.Combine(directory,".outbox.lock"))&&(File.GetAttributes(Path.Combine(directory,".outbox.lock"))&FileAttributes.ReparsePoint)!=0)throw new IOException("linked-installer-outbox-owner");
        // FileShare.None makes this lock exclusive for the whole save, so a concurrent saver fails
        // to open it.
        using var owner=new FileStream(Path.Combine(directory,".outbox.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Taking 4,097 files is enough to detect more than 4,096 without listing a huge folder.
        var retainedFiles=Directory.EnumerateFiles(directory).Take(4_097).ToArray();
        if(retainedFiles.Length>4_096||retainedFiles.Any(static file=>(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)||retainedFiles.Sum(static file=>new FileInfo(file).Length)>16_744_448L)
            throw new IOException("installer-outbox-retention-hold");
        var path=Path.Combine(directory,value.OperationId+".json");
        // Rewriting an existing record is still allowed when 1,000 or more records are present,
        // but a new operation is refused.
        if(!File.Exists(path)&&Directory.EnumerateFiles(directory,"*.json").Take(1_001).Count()>=1_000)throw new IOException("installer-outbox-capacity-hold");
        using var op=new FileStream(Path.Combine(directory,value.OperationId+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        if(File.Exists(path)) {
            if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("linked-installer-outcome");
            if(new FileInfo(path).Length>16_384)throw new IOException("existing-installer-outcome-too-large");
            var existing=JsonSerializer.Deserialize<InstallerOutcome>(File.ReadAllBytes(path))??throw new InvalidDataException("installer-outcome-unreadable");
            // Later saves may change the phase and flags, but never which root, agent-start choice
            // or id the record belongs to.
            if(existing.EtcRoot!=value.EtcRoot||existing.StartAgent!=value.StartAgent||existing.OperationId!=value.OperationId)throw new InvalidDataException("installer-operation-conflict");
            // The first StartedAt and device hint are kept. Once a record is final, an identical
            // retry returns without writing, and any difference throws, because record equality
            // compares every property.
            value=value with{StartedAt=existing.StartedAt,ExistingDeviceId=existing.ExistingDeviceId};if(existing.FinishedAt is not null){if(existing!=value)throw new InvalidDataException("installer-final-result-conflict");return;}
        }
        var bytes=JsonSerializer.SerializeToUtf8Bytes(value);if(bytes.Length>16_384)throw new IOException("installer-outcome-too-large");var temporary=path+".pending-"+Guid.NewGuid().ToString("N");
        // Flushing the unique temporary file before the overwriting move means the .json path only
        // ever holds a complete record.
        using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}File.Move(temporary,path,true);}
    /// <summary>
    /// For example, installedConfirmed true with startAgent false gives the phase "installed",
    /// FilesInstalled true and LocalReady false. ReasonCode is the exception's type name.
    /// </summary>
    internal static InstallerOutcome Failure(string operation,string root,bool startAgent,Exception error,bool installedConfirmed)=>new(operation,installedConfirmed?"installed":"failed",root,startAgent,DateTimeOffset.UtcNow,DateTimeOffset.UtcNow,installedConfirmed,installedConfirmed&&startAgent,error.GetType().Name,"pending",false,error is CoreInstallRecoveryException{RecoveryVerified:true});
}
