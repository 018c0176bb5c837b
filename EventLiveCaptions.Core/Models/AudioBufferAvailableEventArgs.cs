/*
 * Carries one captured chunk of audio, the count of bytes recorded and the audio format, all fixed
 * at construction.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class AudioBufferAvailableEventArgs : EventArgs
{
    public AudioBufferAvailableEventArgs(byte[] buffer, int bytesRecorded, AudioFormatInfo format)
    {
        Buffer = buffer;
        BytesRecorded = bytesRecorded;
        Format = format;
    }

    public byte[] Buffer { get; }
    /// <summary>
    /// Stored as given, with no check that it fits within Buffer.Length; Buffer holds a reference
    /// to the caller's array, not a copy.
    /// </summary>
    public int BytesRecorded { get; }
    public AudioFormatInfo Format { get; }
}
