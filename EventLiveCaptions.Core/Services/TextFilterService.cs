/*
 * Cleans caption text. Whitelist terms are first rewritten to their configured casing. Then, if
 * the profanity filter is on, blocked words outside whitelist matches are replaced and the spacing
 * is tidied. All matching is case-insensitive and culture-invariant. The result reports whether
 * the output differs from the input.
 */
using System.Text.RegularExpressions;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Core.Services;

public sealed partial class TextFilterService : ITextFilterService
{
    public TextFilterResult Apply(string text, AppSettings settings)
    {
        // Whitespace-only input returns empty text flagged as unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new TextFilterResult(string.Empty, false);
        }

        var processed = ApplyWhitelistCasing(text, settings.WhitelistTerms);

        var output = settings.ProfanityFilterEnabled
            ? ApplyBlacklist(processed, settings)
            : processed;

        // Ordinal comparison counts a casing-only whitelist fix as a change.
        return new TextFilterResult(output, !string.Equals(text, output, StringComparison.Ordinal));
    }

    private static string ApplyWhitelistCasing(string text, IReadOnlyList<string> whitelistTerms)
    {
        var output = text;
        // Each match, in any casing, becomes the trimmed term as written, so the term ABC turns
        // 'abc' into 'ABC'.
        foreach (var term in whitelistTerms.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            output = Regex.Replace(
                output,
                BuildExactWordPattern(term.Trim()),
                term.Trim(),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return output;
    }

    private static string ApplyBlacklist(string text, AppSettings settings)
    {
        // Blocked words are trimmed and deduplicated. An empty list returns the text untouched,
        // which also skips the whitespace cleanup.
        var blockedWords = settings.ProfanityList
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (blockedWords.Length == 0)
        {
            return text;
        }

        var output = text;
        foreach (var blockedWord in blockedWords)
        {
            // The ranges are recomputed on each pass because replacements shift indexes. Whitelist
            // terms here match as plain substrings, not whole words.
            var whitelistRanges = GetWhitelistRanges(output, settings.WhitelistTerms);
            var replacement = GetReplacement(blockedWord, settings);
            var pattern = BuildExactWordPattern(blockedWord);

            output = Regex.Replace(
                output,
                pattern,
                match => IsInsideWhitelist(match.Index, match.Length, whitelistRanges) ? match.Value : replacement,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return CollapseWhitespace(output);
    }

    private static string BuildExactWordPattern(string blockedWord)
    {
        // Lookarounds are used instead of \b so that terms ending in symbols, such as C#, still
        // match as whole words.
        return @"(?<![\p{L}\p{N}_])" + Regex.Escape(blockedWord) + @"(?![\p{L}\p{N}_])";
    }

    private static IReadOnlyList<(int Start, int End)> GetWhitelistRanges(string text, IReadOnlyList<string> whitelistTerms)
    {
        var ranges = new List<(int Start, int End)>();

        foreach (var term in whitelistTerms.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (Match match in Regex.Matches(text, Regex.Escape(term.Trim()), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                ranges.Add((match.Index, match.Index + match.Length));
            }
        }

        return ranges;
    }

    private static bool IsInsideWhitelist(int start, int length, IReadOnlyList<(int Start, int End)> whitelistRanges)
    {
        var end = start + length;
        // A match is kept only if it lies wholly inside one range. For example, the whitelist term
        // 'top secret' spans 0..10, so the blocked word 'secret' at index 4 with length 6 stays.
        return whitelistRanges.Any(range => start >= range.Start && end <= range.End);
    }

    private static string GetReplacement(string blockedWord, AppSettings settings)
    {
        // The default mask is at least four stars, so 'foo' gives '****'.
        return settings.ProfanityReplacementMode switch
        {
            ProfanityReplacementMode.RemoveWord => string.Empty,
            ProfanityReplacementMode.CustomText => settings.ProfanityCustomReplacement,
            _ => new string('*', Math.Max(4, blockedWord.Length))
        };
    }

    private static string CollapseWhitespace(string text)
    {
        // Removing foo from 'say foo, ok' leaves 'say , ok'. The second regex then drops the space
        // before the comma, giving 'say, ok'.
        var cleaned = WhitespaceRegex().Replace(text, " ").Trim();
        return SpaceBeforePunctuationRegex().Replace(cleaned, "$1");
    }

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\s+([,.;:!?])")]
    private static partial Regex SpaceBeforePunctuationRegex();
}
