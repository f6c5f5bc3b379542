/*
 * Declares a contract that requires implementers to expose a read-only string Type.
 */
namespace CoronaBGMPlayer;

public interface IPropertyMessage
{
    string Type { get; }
}
