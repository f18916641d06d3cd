/*
 * Result of checking a candidate key: Valid() sets only IsValid and leaves Message null, while
 * Invalid(message) carries the reason.
 */
#pragma warning disable CS0169
using ElroRia.UI;

namespace ElroRia.Services;

public sealed class CandidateKeyValidationResult
{
    public bool IsValid { get; set; }
    public string Message { get; set; }

    public static CandidateKeyValidationResult Valid() => new() { IsValid = true };
    public static CandidateKeyValidationResult Invalid(string message) => new() { IsValid = false, Message = message };
}
