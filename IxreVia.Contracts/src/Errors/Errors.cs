using System;

namespace IxreVia.Contracts.Errors;

/// <summary>
/// Typed exception carrying an error <c>code</c>.
/// </summary>
public abstract class BackroomException : Exception
{
    /// <summary>
    /// Each subclass fixes or forwards its code here.
    /// </summary>
    protected BackroomException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>Request input failed validation.</summary>
public sealed class ValidationException : BackroomException
{
    public ValidationException(string message, string? field = null)
        : base("validation", message)
    {
        Field = field;
    }

    public string? Field { get; }

    /// <summary>
    /// Takes field first, unlike the constructor, which takes message first; problem becomes the
    /// message.
    /// </summary>
    public static ValidationException For(string field, string problem)
        => new(problem, field);
}

/// <summary>
/// Effect rejected because current state doesn't allow it.
/// </summary>
public sealed class ConflictException : BackroomException
{
    /// <summary>
    /// Code defaults to "conflict", but callers may pass a narrower one.
    /// </summary>
    public ConflictException(string message, string code = "conflict")
        : base(code, message)
    {
    }
}

/// <summary>Entity or endpoint doesn't exist.</summary>
public sealed class NotFoundException : BackroomException
{
    public NotFoundException(string message = "Not found.")
        : base("not_found", message)
    {
    }
}
