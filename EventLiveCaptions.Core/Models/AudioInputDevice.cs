/*
 * Describes an audio input device; its text form is just Name rather than every field.
 */
namespace EventLiveCaptions.Core.Models;

public sealed record AudioInputDevice(
    string Id,
    string Name,
    int DeviceNumber,
    int Channels,
    int SampleRate,
    AudioInputKind Kind = AudioInputKind.Microphone)
{
    public override string ToString() => Name;
}
