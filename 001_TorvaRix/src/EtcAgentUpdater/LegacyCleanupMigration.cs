using System.Diagnostics; using System.IO; using System.Reflection;
namespace TorvaRix.EtcAgentUpdater;
internal static class LegacyCleanupMigration
{
    internal const string Release = "1.1.9.0",EmptyTree=@"D:\ETC";
    /// <summary>
    /// With cap2 false, as Run passes it, the decision rests only on the informational version.
    /// </summary>
    internal static bool PreservePrivateTrees(bool cap2,string? informational)=>cap2||TorvaRix.EtcEngine.CoreUpdates.DeferStableRepairForInformational(informational);
    internal static string Run(string etcRoot,string destination,bool ready,Version? versionForTest=null,string[]? fileRootsForTest=null,string? emptyTreeForTest=null)
    {
        if(PreservePrivateTrees(false,typeof(LegacyCleanupMigration).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion))return"CLEANUP_SKIPPED: TEST preserves legacy private trees";
        // The version string must equal Release exactly. A missing version gives null, so the
        // cleanup is skipped.
        if((versionForTest??typeof(LegacyCleanupMigration).Assembly.GetName().Version)?.ToString()!=Release)return"CLEANUP_SKIPPED: migration only applies to updater 1.1.9.0";
        if(!ready)return"CLEANUP_SKIPPED: new Agent readiness not confirmed";
        try {
            destination=CoreInstaller.Root(destination);
            // A marker from the 1.1.8 migration also counts as done.
            if(File.Exists(Path.Combine(destination,"CleanupBackups","migration-1.1.8-complete.txt")))return"CLEANUP_SKIPPED: release migration already completed";
            var complete=Path.Combine(destination,"CleanupBackups","migration-1.1.9-complete.txt");CoreInstaller.Root(Path.GetDirectoryName(complete)!);
            if(File.Exists(complete))return"CLEANUP_SKIPPED: release migration already completed";
            var report=TorvaRix.EtcEngine.AgentInstallation.CleanupLegacyFiles(etcRoot,destination,true,fileRootsForTest);
            report+=Environment.NewLine+TorvaRix.EtcEngine.AgentInstallation.RemoveEmptyLegacyTree(etcRoot,destination,emptyTreeForTest??EmptyTree);
            // The marker is written only when neither step reported CLEANUP_PENDING, so the
            // cleanup is retried on a later run.
            if(!report.Contains("CLEANUP_PENDING",StringComparison.Ordinal)){Directory.CreateDirectory(Path.GetDirectoryName(complete)!);File.WriteAllText(complete,DateTime.UtcNow.ToString("O")+Environment.NewLine+report);}
            return report;
        }catch(Exception error){return"CLEANUP_PENDING migration: "+error.Message;}
    }
}
