using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ARModLauncher.Models;

namespace ARModLauncher.BackgroundTasks;

/// <summary>
/// Pipe server the game hook asks before a game or World Builder starts. The hook writes two
/// lines, the executable path and the full command line; the answer is one line, the
/// OutputMessage as camelCase JSON, or "null" to start unchanged.
/// </summary>
internal class GameIpc
{
    public static string ServerName => "ar_launcher_game_ipc_v1";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// What the hook passes on: the new command line, the data for the Lua plugin, the debug
    /// console commands, the game licence and the machine id.
    /// </summary>
    public record OutputMessage(string NewArguments, string LuaBridgeCustomData, string DebugCommand, string GameLicense, string Uuid);

    private int _runCount;

    public void Run()
    {
        // Only the first call starts the accept loop.
        if (Interlocked.Increment(ref _runCount) != 1)
            return;

        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await Accept();
                }
                catch (Exception e)
                {
                    App.Log($"{nameof(GameIpc)} - Unhandled exception: {e}");
                }
            }
        });
    }

    /// <summary>
    /// A World Builder (its file name says so) gets the World Builder rewrite, anything else the
    /// game rewrite.
    /// </summary>
    public static OutputMessage? Answer(string exePath, string commandLine)
    {
        return Path.GetFileName(exePath).Contains("WorldBuilder", StringComparison.OrdinalIgnoreCase)
            ? GameLauncher.RewriteWuWorldBuilderArguments(commandLine)
            : GameLauncher.RewriteArguments(commandLine);
    }

    private async Task Accept()
    {
        var server = new NamedPipeServerStream(ServerName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            await server.WaitForConnectionAsync();
        }
        catch
        {
            server.Dispose();
            throw;
        }

        // Not awaited, so the next instance is created while this client is answered.
        _ = Task.Run(() => Serve(server));
    }

    private static async Task Serve(NamedPipeServerStream pipe)
    {
        using var connection = pipe;
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
            var exePath = await reader.ReadLineAsync();
            var commandLine = await reader.ReadLineAsync();
            if (exePath is null || commandLine is null)
            {
                return;
            }

            App.Log($"{nameof(GameIpc)} - Request for {exePath}");
            var answer = JsonSerializer.Serialize(Answer(exePath, commandLine), JsonOptions);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true);
            await writer.WriteLineAsync(answer);
            await writer.FlushAsync();
        }
        catch (Exception e)
        {
            App.Log($"{nameof(GameIpc)} - Exception when answering: {e}");
        }
    }
}
