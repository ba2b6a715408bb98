/*
 * Records for a pairing link's target, and for the pair request and reply exchanged with the PC.
 */
namespace IxreVia.Contracts.Pocket;

public sealed record PocketLinkTarget(string Host, int Port, string Code, string PcName);

public sealed record PocketPairRequest(string Code, string DeviceName);
public sealed record PocketPairReply(string Token, string PcName);
