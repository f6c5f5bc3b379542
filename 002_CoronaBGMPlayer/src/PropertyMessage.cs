/*
 * Carries a string Type tag with a generic Value; as a record it compares by value.
 */
using System;
using CoronaBGMPlayer.NAudioReaders;

namespace CoronaBGMPlayer
{
    public record PropertyMessage<T>(string Type, T Value) : IPropertyMessage
    {
    }
}
