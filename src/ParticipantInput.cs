/*
 * Positional record pairing a selected value with free text, compared by value.
 */
namespace ParticipantFrontend;

public record ParticipantInput(string SelectValue, string TextValue);
