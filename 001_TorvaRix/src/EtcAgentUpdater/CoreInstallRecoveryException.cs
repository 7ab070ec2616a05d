/*
 * An IOException that wraps an inner failure and records whether recovery was verified.
 */
using System;
using System.IO;

namespace TorvaRix.EtcAgentUpdater;

internal sealed class CoreInstallRecoveryException(
  string message,
  Exception failure,
  bool recoveryVerified
) : IOException(message, failure)
{
  /// <summary>
  /// Set once from the constructor argument and read-only afterward.
  /// </summary>
  internal bool RecoveryVerified { get; } = recoveryVerified;
}
