using IxreVia.Contracts.Auth;
using IxreVia.Contracts.Desktop;
using IxreVia.Contracts.Errors;

namespace FMDbApp.Services.Pass;

/// <summary>
/// A call to the account or Faces server that did not give an answer: refused with one of the
/// contracts' error codes, or not reached at all.
/// </summary>
public sealed class BackroomCallException : BackroomException
{
    /// <summary>The code for a call made without a session the server accepts.</summary>
    public const string SignedOutCode = "signed_out";

    /// <summary>The code for a server that could not be reached or did not answer in time.</summary>
    public const string UnreachableCode = "unreachable";

    public BackroomCallException(string code, string message, int? status = null)
        : base(code, message)
    {
        Status = status;
    }

    /// <summary>The HTTP status the server answered with; null when no answer came.</summary>
    public int? Status { get; }

    /// <summary>The server refused the call because the account does not hold the pass.</summary>
    public bool NeedsPass => Code is TasterLimits.PassRequiredCode or Entitlements.BackroomRequiredCode;
}
