/*
 * Enumerations for settings choices: the audio input source, caption display layout, profanity
 * replacement style and local model kind.
 */
namespace EventLiveCaptions.Core.Models;

public enum AudioInputKind
{
    Microphone,
    SystemAudio,
    MicrophoneAndSystemAudio
}

public enum CaptionDisplayMode
{
    OriginalOnly,
    TranslatedOnly,
    OriginalPlusTranslated,
    FinalExpanded
}

public enum ProfanityReplacementMode
{
    RemoveWord,
    Asterisks,
    CustomText
}

public enum LocalModelKind
{
    SpeechToText,
    Translation
}
