using System;
using CoronaBGMPlayer.NAudioReaders;

namespace CoronaBGMPlayer
{
    /// <summary>
    /// Lets messages with different value types be handled by Type alone.
    /// </summary>
    public interface IPropertyMessage
    {
        public string Type { get; }
    }

    public record PropertyMessage<T>(string Type, T Value) : IPropertyMessage
    {
    }
}
