/*
 * Emits numbered observations of one update or recovery phase. Each Emit builds an
 * UpdateObservation under the session's fixed operation id, queues it locally with a device id
 * hint, and starts a background report attempt. The test hooks replace queuing and reporting.
 * Failures come back as a status message, not an exception.
 */
using System.Text.Json;using TorvaRix.EtcEngine;
namespace TorvaRix.EtcAgentUpdater;
internal sealed class RecoveryObservationSession
{
    /// <summary>
    /// This semaphore is shared by every session, so only one report attempt runs at a time.
    /// </summary>
    static readonly SemaphoreSlim Reporting=new(1,1);
    readonly string operation=Guid.NewGuid().ToString("N");int sequence;string phase;Action<UpdateObservation>? save;Action? report;
    public RecoveryObservationSession(string phase,Action<UpdateObservation>? saveForTest=null,Action? reportForTest=null)
    {this.phase=phase;this.save=saveForTest;this.report=reportForTest;}
    internal string Emit(string state,string files="unknown",string recovery="unknown",Exception? error=null)
    {
        try{
            // The sequence starts at 0 and increases with each Emit, ordering one session's
            // observations.
            var value=new UpdateObservation(1,Guid.NewGuid().ToString("N"),operation,sequence++,phase,state,files,
                recovery,Reason(error,state),DateTimeOffset.UtcNow);
            if(save!=null){save(value);report?.Invoke();return "관찰 기록 로컬 보존 · 중앙 수신 확인 대기";}
            var stateRoot=Path.GetDirectoryName(UpdateObservationReporting.DirectoryPath)!;
            var hint=InstallerOutcomeReporting.ExistingDeviceId(stateRoot);
            UpdateObservationReporting.Enqueue(value,UpdateObservationReporting.DirectoryPath,AgentUpdateReceipts.ProtectDirectory,hint);
            _=Task.Run(()=>Report(stateRoot));
            return "관찰 기록 로컬 보존 · 중앙 수신 확인 대기";
        }catch{return "관찰 기록 저장 미완료 · 설치·복구 결과와 별도로 담당자 확인 필요";}
    }
    static async Task Report(string stateRoot){
        // A zero timeout makes an overlapping call skip rather than wait. The running attempt is
        // left to send whatever is queued.
        if(!await Reporting.WaitAsync(0))return;
        try{await UpdateObservationReporting.TryExistingAgentAsync(stateRoot);}catch{}finally{Reporting.Release();}
    }
    /// <summary>
    /// The order of the arms decides the code: specific types come before IOException and
    /// Exception. For example, a FileNotFoundException maps to "recovery-unavailable". A null error
    /// gives "operation-cancelled" only when the state is "cancelled", and otherwise "none".
    /// </summary>
    internal static string Reason(Exception? error,string state)=>error switch{
        CoreCurrentFileVerificationException v when v.Checks.Any(c=>c.State=="missing")=>"file-missing",CoreCurrentFileVerificationException=>"file-mismatch",
        CoreRecoverySourceSelectionRequired=>"invalid-selection",UnauthorizedAccessException=>"permission-denied",
        InvalidDataException=>"record-invalid",IOException=>"recovery-unavailable",Exception=>"unknown-error",_=>state=="cancelled"?"operation-cancelled":"none"};
}
