/*
 * Exception carrying a message, an optional inner cause and two flags set by the thrower:
 * unreachable and conflict.
 */
namespace IxreVia.ViewModels.Hosting;

public sealed class GatewayException(string message, bool IsUnreachable = false, bool IsConflict = false, Exception? inner = null)
    : Exception(message, inner)
{
    public bool IsUnreachable { get; } = IsUnreachable;

    public bool IsConflict { get; } = IsConflict;
}
