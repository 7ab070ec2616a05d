/*
 * An IOException subtype that adds nothing beyond its message, so catch blocks can tell this
 * failure apart from other I/O errors.
 */
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using TorvaRix.EtcEngine;

namespace TorvaRix.EtcAgentUpdater;

internal sealed class CoreServerOwnershipException : IOException
{
    public CoreServerOwnershipException(string message) : base(message) { }
}
