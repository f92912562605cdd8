/*
 * Parses and normalises a recording code: spaces and hyphens are stripped, the 12-character result
 * is matched against the pattern and stored in upper case, so differently written forms of one
 * code compare equal.
 */
using System.Text.RegularExpressions;

namespace MusicManager.Domain.ValueObjects;

public sealed partial record Isrc
{
    public string Value { get; }

    public Isrc(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Remove spaces and hyphens
        value = value.Replace(" ", "").Replace("-", "");
        
        // Length is checked after stripping, so "us-abc-12-34567" becomes "usabc1234567", which
        // has 12 characters and passes.
        if (value.Length != 12)
            throw new ArgumentException("ISRC must be 12 characters long", nameof(value));

        if (!IsValidPattern(value))
            throw new ArgumentException("Invalid ISRC format. Expected format: CC-XXX-YY-NNNNN", nameof(value));

        // Upper-casing after the match lets lower-case input through; GetFormatted then reinserts
        // hyphens after positions 2, 5 and 7, giving "US-ABC-12-34567".
        Value = value.ToUpperInvariant();
    }

    private static bool IsValidPattern(string value)
    {
        // ISRC format: CCXXXYYNNNNN
        // CC = Country code (2 letters)
        // XXX = Registrant code (3 alphanumeric)
        // YY = Year (2 digits)
        // NNNNN = Designation code (5 digits)
        return IsrcRegex().IsMatch(value);
    }

    [GeneratedRegex(@"^[A-Za-z]{2}[A-Za-z0-9]{3}\d{7}$")]
    private static partial Regex IsrcRegex();

    public string GetFormatted() => $"{Value[..2]}-{Value[2..5]}-{Value[5..7]}-{Value[7..]}";

    public static implicit operator string(Isrc isrc) => isrc.Value;

    public override string ToString() => Value;
}
