/*
 * Describes an audio stream's sample rate, bit depth and channel count.
 */
namespace EventLiveCaptions.Core.Models;

public sealed record AudioFormatInfo(
    int SampleRate,
    int BitsPerSample,
    int Channels);
