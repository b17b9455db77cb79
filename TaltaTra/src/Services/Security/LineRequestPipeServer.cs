/*
 * The named-pipe loop that the shell's two verifier servers share: a pipe of the given name that
 * admits only the current user, accepting clients until the token is cancelled. Each client writes
 * one line and, within five seconds, reads back the one line that answer makes of it; a client that
 * leaves early or stalls past the timeout gets nothing.
 */
using System.IO.Pipes;
using System.Text;

namespace TaltaTra.Services.Security;

internal static class LineRequestPipeServer
{
    internal static async Task RunAsync(
        string pipeName,
        Func<string?, NamedPipeServerStream, string> answer,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }
            _ = ServeAsync(pipe, answer, cancellationToken);
        }
    }

    private static async Task ServeAsync(
        NamedPipeServerStream pipe,
        Func<string?, NamedPipeServerStream, string> answer,
        CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                var reply = answer(line, pipe) + "\n";
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply), timeout.Token).ConfigureAwait(false);
                await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }
    }
}
