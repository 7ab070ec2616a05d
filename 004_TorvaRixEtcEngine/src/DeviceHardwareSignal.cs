/*
 * Derives a 24-hex-character hardware key. Read gathers BIOS registry values and adapter MAC
 * addresses, and FromParts hashes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;

namespace TorvaRix.EtcEngine;

public static class DeviceHardwareSignal
{
    public static string FromParts(IEnumerable<string> bios,IEnumerable<string> macs)
    {
        // BIOS values keep their fixed order while MACs are sorted, so adapter enumeration order
        // does not change the result; MACs under 12 characters and blank values are dropped.
        var all=bios.Concat(macs.Where(x=>x.Length>=12).OrderBy(x=>x,StringComparer.Ordinal))
            .Where(x=>!string.IsNullOrWhiteSpace(x));
        var text=string.Join("|",all);
        if(string.IsNullOrWhiteSpace(text))throw new InvalidOperationException("서버 하드웨어 관측값을 만들 수 없습니다.");
        // Text is upper-cased before hashing and cut to 24 hex characters, the length Validate
        // requires for LegacyHardwareKey.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(text.ToUpperInvariant()))).Substring(0,24);
    }
    public static string Read()
    {
        using var bios=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"HARDWARE\DESCRIPTION\System\BIOS");
        // A missing BIOS key or value becomes an empty string, which FromParts drops.
        var biosValues=new[]{"SystemProductId","SystemManufacturer","SystemProductName",
            "BaseBoardManufacturer","BaseBoardProduct"}
            .Select(name=>bios?.GetValue(name)?.ToString() ?? "").ToArray();
        var macs=NetworkInterface.GetAllNetworkInterfaces()
            .Where(x=>x.NetworkInterfaceType!=NetworkInterfaceType.Loopback
                && x.NetworkInterfaceType!=NetworkInterfaceType.Tunnel)
            .Select(x=>x.GetPhysicalAddress().ToString());
        return FromParts(biosValues,macs);
    }
}
