// Stand-in for the game side of the music pipe: connects to RA3CoronaBGMPlayer and sends the game's events as lines of text.
using System.IO.Pipes;
using System.Text;
using CoronaBGMPlayer;

namespace GameIPC;

/// <summary>
/// Sends the messages the native state machine stand-in (stubs/CoronaBGMPlayer.FSM/fsm.c) reads, one
/// line each: "player 1", "start", "end", "mute", "unmute", "destroyed 2 123456". Unit type names are
/// sent as FSM.EAHash values, the hash the weight table is keyed by. Disposing disconnects.
/// </summary>
public sealed class GameClient : IDisposable
{
    public const string PipeName = "RA3CoronaBGMPlayer";
    private readonly NamedPipeClientStream _pipe = new(".", PipeName, PipeDirection.InOut);

    public void Connect(TimeSpan timeout) => _pipe.Connect(timeout);

    public void SetPlayer(int slot) => Send($"player {slot}");

    public void StartMatch() => Send("start");

    public void EndMatch() => Send("end");

    public void Mute() => Send("mute");

    public void Unmute() => Send("unmute");

    public void UnitDestroyed(int ownerSlot, string unitType) => Send($"destroyed {ownerSlot} {FSM.EAHash(unitType)}");

    public void Dispose() => _pipe.Dispose();

    private void Send(string message)
    {
        _pipe.Write(Encoding.UTF8.GetBytes(message + "\n"));
        _pipe.Flush();
    }
}
