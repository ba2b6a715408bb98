// Stands in for the Windows runtime's Windows.System.Profile.SystemIdentification (a device): the id
// is this machine's, a SHA-256 of its machine id (/etc/machine-id, else /var/lib/dbus/machine-id,
// else the machine name), so it is the same for every app here and stays the same across starts.
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.System.Profile;

public static class SystemIdentification
{
    public static SystemIdentificationInfo GetSystemIdForPublisher()
    {
        var machineId = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }
            .Where(File.Exists)
            .Select(path => File.ReadAllText(path).Trim())
            .FirstOrDefault(text => text.Length > 0) ?? Environment.MachineName;
        return new SystemIdentificationInfo(new ByteBuffer(SHA256.HashData(Encoding.UTF8.GetBytes(machineId))));
    }
}

public sealed class SystemIdentificationInfo
{
    internal SystemIdentificationInfo(IBuffer id) => Id = id;

    public IBuffer Id { get; }
}
