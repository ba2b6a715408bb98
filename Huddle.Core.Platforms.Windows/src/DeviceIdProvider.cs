/*
 * Reads the Windows system ID scoped to the app's publisher and returns it as hexadecimal text for
 * use as the device identifier.
 */
using Huddle.Core.Services.Interfaces;
using Windows.Security.Cryptography;
using Windows.System.Profile;

namespace Huddle.Core.Platforms.Windows
{
    public class DeviceIdProvider : IDeviceInfoProvider
    {
        public string GetDeviceIdentifier()
        {
            var hardwareToken = SystemIdentification.GetSystemIdForPublisher();
            // The ID is a binary buffer, so hex encoding turns it into a printable string.
            return CryptographicBuffer.EncodeToHexString(hardwareToken.Id);
        }
    }
}
