/*
 * Enums for a message's sender and conversation part, the interview's status, and the mode it runs
 * in.
 */
namespace Shared.Enums;

public enum Sender
{
    System,
    Participant
}

public enum ConversationPart
{
    Phrasing,
    Clarify,
    PhrasingPhaseRetry
}

public enum InterviewStatus
{
    Open,
    Completed
}

public enum SystemInterviewMode
{
    Live,
    Preview,
    Test
}
