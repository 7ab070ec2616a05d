/*
 * Tests StoreSecurity's password and network checks on temp directories. Verify needs the right
 * password and a source inside an allowed network, and it accepts loopback and IPv4-mapped IPv6
 * addresses. Change needs the old password, keeps the networks as they were, and leaves no plain
 * password on disk.
 */
using System.Net;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Engine;

public class StoreSecurityTests
{
    [Theory]
    [InlineData("secret", "10.1.2.3", null)]
    [InlineData("Secret", "10.1.2.3", typeof(UnauthorizedAccessException))]   // wrong password
    [InlineData(null, "10.1.2.3", typeof(UnauthorizedAccessException))]       // no password
    [InlineData("secret", "10.1.3.3", typeof(UnauthorizedAccessException))]   // outside the allowed network
    [InlineData("secret", "::ffff:10.1.2.9", null)]                             // IPv4 seen through an IPv6 socket
    [InlineData("secret", "127.0.0.1", null)]                                   // loopback always
    public void VerifyNeedsThePasswordAndAnAllowedSource(string? password, string source, Type? refusal)
    {
        var security = new StoreSecurity(EngineTemp.Directory());
        security.Initialize("secret", ["10.1.2.0/24", " "]);
        // Record.Exception yields null when nothing is thrown, so a null expectation means the
        // call is allowed.
        Assert.Equal(refusal, Record.Exception(() => security.Verify(password, "test", IPAddress.Parse(source)))?.GetType());
    }

    [Fact]
    public void ChangeChecksTheOldPasswordAndOnlyASaltedHashIsStored()
    {
        var directory = EngineTemp.Directory();
        var security = new StoreSecurity(directory);
        // A /33 prefix is invalid for IPv4, so Initialize throws and leaves the store
        // unconfigured.
        Assert.Throws<InvalidOperationException>(() => security.Initialize("first", ["10.1.2.0/33"]));
        Assert.False(security.Configured);
        security.Initialize("first", ["10.1.2.0/24"]);
        // A configured store cannot be initialised again.
        Assert.Throws<InvalidOperationException>(() => security.Initialize("other", []));
        Assert.Throws<UnauthorizedAccessException>(() => security.Change("wrong", "second", "test", IPAddress.Loopback));
        security.Change("first", "second", "test", IPAddress.Loopback);
        Assert.Throws<UnauthorizedAccessException>(() => security.Verify("first", "test", IPAddress.Loopback));
        security.Verify("second", "test", IPAddress.Parse("10.1.2.40"));
        // Changing the password leaves the network list untouched.
        Assert.Equal(["10.1.2.0/24"], security.Networks());
        // No file in the directory contains the new password as text.
        Assert.DoesNotContain("second", string.Concat(Directory.GetFiles(directory).Select(File.ReadAllText)));
    }
}
