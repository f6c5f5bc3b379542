/*
 * Hosts a named pipe that a debug client writes text lines into, and forwards each line to the RA3
 * debug log. Run starts one background loop that keeps calling Accept. Each Accept creates a fresh
 * pipe instance, waits for a client and hands the connection to ProcessInput, which reads lines
 * until the client disconnects. GetDebugCommand builds the text that points a client at this pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ARModLauncher.Models
{
  class EaDebugIpc
  {
    static public string ServerName => "ea_debug_v1";

    int _runCount;

    public void Run()
    {
      // Interlocked.Increment lets only the first call start the loop, even when calls run
      // concurrently.
      if (Interlocked.Increment(ref _runCount) != 1)
        return;

      _ = Task.Run(async () =>
      {
        // ProcessInput is started without being awaited, so Accept returns once a client connects
        // and the loop creates another instance for the next client. Errors are logged and the
        // loop carries on.
        while (true)
        {
          try
          {
            await Accept();
          }
          catch (Exception e)
          {
            App.Log($"{nameof(EaDebugIpc)} - Unhandled exception: {e}");
          }
        }
      });
    }


    public static string GetDebugCommand(bool generateDump)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine($@"debug.io flat add \\.\pipe\{ServerName}");
      sb.AppendLine($"alwaysflush +");
      // With generateDump false, this line reads writedump -.
      sb.AppendLine($"writedump {(generateDump ? '+' : '-')}");
      return sb.ToString();
    }


    async Task Accept()
    {
      var security = new PipeSecurity();

      // Everyone may read and write, so clients running under another Windows user can connect.
      security.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
        PipeAccessRights.ReadWrite,
        System.Security.AccessControl.AccessControlType.Allow));

      var ownerToken = WindowsIdentity.GetCurrent().Owner;

      // If this is null, the IPC server may require elevated permissions to create.
      // This can be the case when RA3 is running in XP mode (using its own windows user).
      if (ownerToken is not null)
      {
        security.AddAccessRule(new(
          ownerToken,
          PipeAccessRights.FullControl,
          System.Security.AccessControl.AccessControlType.Allow));
      }
      else
      {
        App.Log($"EaDebugIpc - Cannot obtain current user's owner token, ipc may fail with insufficient permissions");
      }

      // Any number of instances, byte mode, others default.
      var server = NamedPipeServerStreamConstructors.New(ServerName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security,
        HandleInheritability.None, 0);

      App.Log($"EaDebugIpc - Pipe created");

      try
      {
        await server.WaitForConnectionAsync();
        App.Log($"EaDebugIpc - Someone connected to pipe");

        ProcessInput(server);
      }
      catch (Exception e)
      {
        // The pipe is disposed here only on failure; after a connection, the StreamReader in
        // ProcessInput disposes it when reading ends.
        server.Dispose();
        App.Log($"{nameof(EaDebugIpc)} - Pipe connection error: {e}");
      }

    }

    async Task ProcessInput(NamedPipeServerStream pipe)
    {
      try
      {
        using var reader = new StreamReader(pipe, Encoding.UTF8);

        while (true)
        {
          var text = await reader.ReadLineAsync();

          // ReadLineAsync returns null once the stream ends.
          if (text is null)
          {
            // Connection was disconnected gracefully.
            break;
          }

          App.LogRA3Debug(text);
        }
      }
      catch (Exception e)
      {
        App.Log($"{nameof(EaDebugIpc)} - Exception when processing connection: {e}");
      }
    }

  }
}
