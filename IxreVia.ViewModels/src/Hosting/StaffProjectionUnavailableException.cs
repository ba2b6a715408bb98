/*
 * Exception for an unavailable staff projection, flagging whether a pass is needed.
 */
namespace IxreVia.ViewModels.Hosting;

public sealed class StaffProjectionUnavailableException(string message, bool needsPass = false, Exception? inner = null)
    : Exception(message, inner)
{
    public bool NeedsPass { get; } = needsPass;
}
