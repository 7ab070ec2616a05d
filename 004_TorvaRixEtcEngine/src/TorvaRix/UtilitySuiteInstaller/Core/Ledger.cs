/*
 * Positional records listing which component owns each file path, and a journal of per-file
 * changes that carries two ledgers.
 */
using System.Collections.Generic;

namespace TorvaRix.UtilitySuiteInstaller.Core;

internal sealed record Owned(string Component, string Path, string Hash, string OriginalHash, string Backup);

/// <summary>
/// Record equality compares Files by list reference, not by its contents.
/// </summary>
internal sealed record Ledger(int SchemaVersion, List<Owned> Files);

internal sealed record Change(string Component, string Path, string BeforeHash, string BeforeBackup, string AfterHash);

internal sealed record Journal(int SchemaVersion, string Operation, List<Change> Changes, Ledger Previous, Ledger Next);
