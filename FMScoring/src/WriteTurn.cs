namespace FMScoring;

/// <summary>
/// A chain of turns, one per writer, counted by the caller, for when one writer has
/// to wait for another. Turn N begins once turn N-1 has been released; a turn that
/// has to wait reports its index through the optional callback first.
/// </summary>
internal sealed class WriteTurn
{
    private readonly Task _previous;
    private readonly Action? _waiting;
    /// <summary>
    /// The next writer's waiting continuations do not run inline on the thread that calls Release.
    /// </summary>
    private readonly TaskCompletionSource _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private WriteTurn(Task previous, Action? waiting)
    {
        _previous = previous;
        _waiting = waiting;
    }

    /// <summary>
    /// A count of zero gives an empty array. Turn 0 waits on a finished task, so it never waits.
    /// </summary>
    public static WriteTurn[] Chain(int count, Action<int>? waiting = null)
    {
        var turns = new WriteTurn[count];
        Task previous = Task.CompletedTask;
        for (var index = 0; index < count; index++)
        {
            // The copy is needed because the lambda would otherwise capture the shared loop
            // variable.
            var i = index;
            turns[index] = new WriteTurn(previous, waiting is null ? null : () => waiting(i));
            previous = turns[index]._done.Task;
        }

        return turns;
    }

    public void Wait(CancellationToken cancellationToken)
    {
        // When the previous turn is already released, the callback is not invoked.
        if (_previous.IsCompleted)
        {
            return;
        }

        _waiting?.Invoke();
        _previous.Wait(cancellationToken);
    }

    /// <summary>
    /// TrySetResult makes a second Release call harmless.
    /// </summary>
    public void Release() => _done.TrySetResult();
}
