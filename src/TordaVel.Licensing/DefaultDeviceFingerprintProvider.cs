using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TordaVel.Licensing;

public interface IDeviceFingerprintProvider
{
    DeviceFingerprint GetFingerprint();
}

/// <summary>
/// Hashes the machine name, the user's domain, the operating system family, the architecture and
/// the processor count with SHA-256. Only the hash leaves the device.
/// </summary>
public sealed class DefaultDeviceFingerprintProvider : IDeviceFingerprintProvider
{
    private readonly Lazy<DeviceFingerprint> fingerprint = new(Compute);

    public DeviceFingerprint GetFingerprint() => fingerprint.Value;

    private static DeviceFingerprint Compute()
    {
        var source = string.Join(
            '|',
            Environment.MachineName,
            Environment.UserDomainName,
            Environment.OSVersion.Platform,
            RuntimeInformation.OSArchitecture,
            Environment.ProcessorCount);
        return new DeviceFingerprint(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source))));
    }
}
