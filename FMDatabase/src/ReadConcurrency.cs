namespace FMDatabase;

/// <summary>How many threads the database and save readers split a scan across.</summary>
public static class ReadConcurrency
{
    /// <summary>One per processor; 1 reads on the calling thread alone.</summary>
    public static int Threads { get; } = Math.Max(1, Environment.ProcessorCount);
}
