// Stands in for the Huddle library (Huddle.Core): the device id a platform part provides.
namespace Huddle.Core.Services.Interfaces;

public interface IDeviceInfoProvider
{
    string GetDeviceIdentifier();
}
