using TorvaRix.EtcEngine;

namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// The machine side of local recovery: authority, file versions and approval, the related
/// processes, the server lease and directory protection.
/// </summary>
internal interface ILocalRecoveryHost
{
    void Authority(AgentUpdateReceipt receipt);
    string Version(string path);
    bool Approved(string name, string sha256, string version);
    RecoveryProcess[] Processes(AgentUpdateReceipt receipt);
    void Stop(RecoveryProcess process);
    IDisposable ServerLease();
    void Protect(string directory);
}
