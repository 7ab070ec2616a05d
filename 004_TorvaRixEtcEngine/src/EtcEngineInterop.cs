/*
 * Declares three immutable positional records: a device binding payload, a wrapper that pairs that
 * payload with a signature string, and a readiness summary, all holding data with no validation or
 * behavior.
 */
namespace TorvaRix.EtcEngine;

/// <summary>
/// The trailing parameters default to null or false, so callers may omit them, and record equality
/// compares every member by value.
/// </summary>
public sealed record DeviceBindingData(int SchemaVersion,
                                      string ServerId,
                                      string DeviceId,
                                      string OrganizationId,
                                      string ApiOrigin,
                                      string LegacyFileSha256,
                                      string LegacyHardwareKey,
                                      string LegacyFingerprint,
                                      string LegacyCertificateFingerprint,
                                      string KeyName,
                                      string KeyFingerprint,
                                      string Certificate,
                                      int Epoch,
                                      string BaselineHardwareHash,
                                      string AcceptedHardwareHash,
                                      string State,
                                      string? ReceiptId=null,
                                      string? ReceiptSha256=null,
                                      string? ExpiresAt=null,
                                      string? PendingHardwareHash=null,
                                      bool LegacyCompatibility=false,
                                      string? EtcRootSha256=null,
                                      string? ReceiptEnvelope=null);

/// <summary>
/// The signature is stored as given and is never computed or checked here; equality compares Data
/// by value too.
/// </summary>
public sealed record SignedDeviceBinding(DeviceBindingData Data, string Signature);

/// <summary>
/// All four values are required, and nothing keeps OperationalReady consistent with the Readiness
/// string.
/// </summary>
public sealed record DeviceContinuityReadiness(string Readiness,
                                              bool OperationalReady,
                                              string RegistrationState,
                                              string ReasonCode);
