/*
 * Positional record carrying selected component names, notices and a file count.
 */
using System.Collections.Generic;

namespace TorvaRix.UtilitySuiteInstaller.Core;

public sealed record SuitePlan(List<string> SelectedComponents, List<SuiteNotice> Notices, int FileCount);
