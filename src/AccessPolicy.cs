namespace VelteTix.Server;

using System.Net;

public static class AccessPolicy
{
    /// <summary>Whether address lies in network, an address or CIDR network; a malformed network throws.</summary>
    public static bool Contains(string network, IPAddress address)
    {
        var parts = network.Split('/');
        var first = Plain(IPAddress.Parse(parts[0]));
        var bytes = first.GetAddressBytes();
        var bits = bytes.Length * 8;
        if (parts.Length > 2 || parts.Length == 2 && (!int.TryParse(parts[1], out bits) || bits < 0 || bits > bytes.Length * 8))
            throw new FormatException($"{network} is not an IP address or CIDR network.");
        var other = Plain(address).GetAddressBytes();
        if (other.Length != bytes.Length) return false;
        for (var i = 0; i < bits; i++)
            if (((bytes[i / 8] ^ other[i / 8]) & (0x80 >> (i % 8))) != 0) return false;
        return true;
    }

    /// <summary>First matching rule wins; with any ALLOW rule an unmatched address is denied, else allowed.</summary>
    public static bool Allows(IReadOnlyList<IpRule> rules, IPAddress address) =>
        rules.FirstOrDefault(rule => Contains(rule.Network, address)) is { } match ? match.Allow : !rules.Any(rule => rule.Allow);

    internal static IPAddress Plain(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
}

/// <summary>The shared folder, created when it is missing.</summary>
public sealed class SafeFiles
{
    public SafeFiles(string folder, bool create)
    {
        if (File.Exists(folder)) throw new IOException($"A file stands at {folder}. Choose a folder for shared files.");
        try { if (create) Directory.CreateDirectory(folder); }
        catch (Exception error) when (error is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException)
        {
            throw new IOException($"The shared folder {folder} can't be used: {error.Message}", error);
        }
    }
}
