using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace FMPlugin.Contracts
{
    /// <summary>
    /// The wire format for asking for faces over the local named pipe, defined in one
    /// place for both ends.
    /// </summary>
    /// <remarks>
    /// Framing, not JSON: a request is a header line, one uid per line and a blank
    /// line. Each uid is answered on its own line as it is answered, and the response
    /// ends with an END line.
    /// </remarks>
    public static class FmFacePipe
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Set to move the pipe off its default name.
        /// </summary>
        public const string NameOverrideVariable = "FM26TOOLS_FACE_PIPE";

        /// <summary>
        /// The pipe name: the override if it is set, otherwise a per-user default.
        /// </summary>
        public static string PipeName
        {
            get
            {
                // Both ends read this variable, so client and server only meet if they see the
                // same value. An empty value counts as unset.
                string overridden = Environment.GetEnvironmentVariable(NameOverrideVariable);
                return string.IsNullOrEmpty(overridden)
                    ? "FM26Tools.LocalFaces." + Environment.UserName
                    : overridden;
            }
        }

        // The header must match exactly.
        private const string Header = "FACES 1";

        /// <summary>
        /// UIDs beyond this count are dropped when a request is written and when it is read.
        /// </summary>
        public const int MaxPerRequest = 64;

        private const string End = "END";

        /// <summary>
        /// Ask the server for the faces of the given people and hand each answer back as
        /// it arrives.
        /// </summary>
        /// <returns>
        /// True if the server ended the response with its END line. False if the pipe closed
        /// first, the connect or the overall wait timed out, or anything else failed.
        /// </returns>
        public static bool Request(
            IReadOnlyList<string> uniqueIds, Action<string, bool> answered,
            int connectTimeoutMs = 250, int timeoutMs = 60000)
        {
            // The list must not be null: a null throws here, outside the try, rather than
            // returning false. An empty list never calls answered.
            if (uniqueIds.Count == 0)
            {
                // Nothing to ask and no connection to make.
                return true;
            }

            // One token bounds the write, the flush and every read together, 60 s by default. The
            // connect has its own limit. A cancellation throws and ends up as false.
            using (var timeout = new System.Threading.CancellationTokenSource(timeoutMs))
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(
                        ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        // Throws when no server answers within connectTimeoutMs. The catch below
                        // turns that into false.
                        pipe.Connect(connectTimeoutMs);

                        var request = new StringWriter { NewLine = "\n" };
                        WriteRequest(request, uniqueIds);
                        byte[] requestBytes = Utf8.GetBytes(request.ToString());
                        byte[] chunk = new byte[4096];

                        // Read raw chunks and cut lines by hand rather than use a
                        // StreamReader, so each answer is handed on as soon as its line
                        // has arrived.
                        var pending = new StringBuilder();

                        pipe.WriteAsync(requestBytes, 0, requestBytes.Length, timeout.Token)
                            .GetAwaiter().GetResult();
                        pipe.FlushAsync(timeout.Token).GetAwaiter().GetResult();

                        while (true)
                        {
                            int read = pipe.ReadAsync(chunk, 0, chunk.Length, timeout.Token)
                                .GetAwaiter().GetResult();
                            // The server closed before END. Answers already handed on stay handed
                            // on, but the call still reports false.
                            if (read == 0)
                            {
                                return false;
                            }

                            pending.Append(Utf8.GetString(chunk, 0, read));
                            int end;
                            // One chunk may hold several lines or only part of one. An unfinished
                            // tail stays in pending until the next read completes it.
                            while ((end = IndexOf(pending, '\n')) >= 0)
                            {
                                // Dropping a trailing CR lets a server that ends lines with CRLF
                                // be read too.
                                string line = pending.ToString(0, end).TrimEnd('\r');
                                pending.Remove(0, end + 1);

                                // Anything after END in the buffer is ignored.
                                if (line == End)
                                {
                                    return true;
                                }

                                // A line that does not parse is skipped. It does not end the
                                // response.
                                System.ValueTuple<string, bool>? answer = ParseAnswer(line);
                                if (answer.HasValue)
                                {
                                    System.ValueTuple<string, bool> value = answer.Value;
                                    // The callback runs on the calling thread before the next
                                    // read. An exception thrown from it lands in the catch and
                                    // makes the call return false.
                                    answered(value.Item1, value.Item2);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// StringBuilder has no IndexOf of its own, so the buffer is scanned by hand.
        /// </summary>
        private static int IndexOf(StringBuilder text, char value)
        {
            for (int index = 0; index < text.Length; index++)
            {
                if (text[index] == value)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Write a request out in full: the header, up to <see cref="MaxPerRequest"/> trimmed
        /// UIDs and a blank line, each ended with a bare LF.
        /// </summary>
        public static void WriteRequest(TextWriter writer, IEnumerable<string> uniqueIds)
        {
            writer.Write(Header + "\n");

            // Ids past 64 are dropped without notice, so a caller with more must split them over
            // several requests.
            foreach (string uniqueId in uniqueIds.Take(MaxPerRequest))
            {
                // Ids are not validated here. One that trims to nothing writes a blank line, which
                // ReadRequest takes as the end of the request.
                writer.Write(uniqueId.Trim() + "\n");
            }

            writer.Write("\n");
        }

        /// <summary>
        /// Read a request back, or null if the header does not match or the stream ends
        /// before the blank line that closes the request.
        /// </summary>
        /// <remarks>
        /// Lines that are not UIDs, and UIDs beyond <see cref="MaxPerRequest"/>, are skipped.
        /// </remarks>
        public static IReadOnlyList<string> ReadRequest(TextReader reader)
        {
            // An empty stream reads as a header mismatch and returns null.
            string first = reader.ReadLine() ?? "";
            if (first != Header)
            {
                return null;
            }

            var ids = new List<string>();
            while (true)
            {
                string line = reader.ReadLine();
                if (line == null)
                {
                    // The stream ended without its blank-line terminator, so this is
                    // a truncated batch.
                    return null;
                }

                // A line of only whitespace counts as the closing blank line.
                line = line.Trim();
                if (line.Length == 0)
                {
                    return ids;
                }

                // Lines past the cap are still read, so the whole request is consumed up to its
                // blank line.
                if (ids.Count < MaxPerRequest)
                {
                    // A line that is not a UID is dropped on its own; the rest of the request is
                    // still accepted.
                    if (IsUid(line))
                    {
                        ids.Add(line);
                    }
                }
            }
        }

        /// <summary>One answer line, as it goes on the pipe without its line ending.</summary>
        public static string Answer(string uniqueId, bool filed)
            => uniqueId + " " + (filed ? "1" : "0");

        /// <summary>
        /// The line that ends a response.
        /// </summary>
        public static string EndLine => End;

        /// <summary>
        /// Parse one answer line, or null if it is not a UID followed by 0 or 1.
        /// </summary>
        public static System.ValueTuple<string, bool>? ParseAnswer(string line)
        {
            // Example: "12345 1" gives ("12345", true). "12345  1", with two spaces, splits into
            // three parts and is rejected.
            string[] parts = line.Split(' ');
            if (parts.Length != 2 || !IsUid(parts[0]) || (parts[1] != "0" && parts[1] != "1"))
            {
                return null;
            }

            return (parts[0], parts[1] == "1");
        }

        /// <summary>
        /// Whether a line is a UID: 1 to 20 decimal digits, 20 being the digit count of
        /// ulong.MaxValue.
        /// </summary>
        private static bool IsUid(string text)
            => text.Length > 0
                && text.Length <= 20
                && text.All(char.IsDigit);
    }
}
