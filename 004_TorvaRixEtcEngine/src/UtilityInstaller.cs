using static SU.Updates.ManualUtilityUpdate;

namespace TorvaRix.EtcEngine
{
    /// <summary>
    /// Deployment descriptor for a utility.
    /// </summary>
    public sealed record UtilityDeployment(string Utility, string Version, bool Archive, Item[] Files);

    /// <summary>
    /// Represents the status of an asynchronous utility install.
    /// </summary>
    /// <param name="JobId">The deployment job ID.</param>
    /// <param name="Utility">The target utility ID.</param>
    /// <param name="State">Current deployment state.</param>
    /// <param name="Message">Human-readable status detail.</param>
    /// <param name="Deployment">Deployment payload, if any.</param>
    public sealed record UtilityInstallStatus(
        string JobId,
        string Utility,
        string State,
        string Message,
        UtilityDeployment? Deployment = null);
}
