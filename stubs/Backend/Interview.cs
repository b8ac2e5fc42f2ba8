// Stand-in for the real backend (an AI interviewer, not available here): asks the project's questions in order.
using System.Text.Json;
using System.Text.RegularExpressions;
using Shared.API.Participant.Session;
using Shared.API.Participant.Session.ResponseBlocks;
using Shared.Enums;
using Shared.Extensions;
using Shared.Utilities;
using Shared.ViewModels.Message;

namespace Backend;

/// <summary>
/// Writes a JSON array of response blocks by hand, flushing each block: the text in chunks of a few
/// words, then the last block. After runs, unawaited, once the array is complete.
/// </summary>
public class BlockStream(string? text, IResponseBlock last, Func<Task>? after = null) : IResult
{
    public async Task ExecuteAsync(HttpContext context)
    {
        var response = context.Response;
        response.ContentType = "application/json";
        var chunks = Regex.Matches(text ?? "", @"(\S+\s*){1,3}").Select(m => new MessageChunkResponseBlock { Chunk = m.Value });
        var separator = "[";
        foreach (var block in chunks.Append(last))
        {
            await response.WriteAsync(separator + JsonSerializer.Serialize<IResponseBlock>(block, JsonSerializerOptions.Web));
            await response.Body.FlushAsync();
            separator = ",";
            if (block != last)
                await Task.Delay(60);
        }
        await response.WriteAsync("]");
        _ = after?.Invoke();
    }
}

/// <summary>
/// Each method changes the session (the caller holds the store's gate) and returns what to stream.
/// </summary>
public static class Interview
{
    private static BlockStream Error => new(null, new ErrorHasOccuredResponseBlock());

    public static string PromptId(Project project, int index) => $"{project.Id}-q{index}";

    /// <summary>
    /// The percent done before the prompt's question; the closing message counts as one past the last.
    /// </summary>
    public static int? Percent(SessionState session, string promptId)
    {
        var count = session.Project.Questions.Count;
        var index = Enumerable.Range(0, count + 1).FirstOrDefault(i => PromptId(session.Project, i) == promptId, -1);
        return index < 0 ? null : index * 100 / count;
    }

    /// <summary>
    /// Adds a message about the current question (or the closing message) to the session. The options
    /// and their flags come from the question; chosen, when given, are the options shown.
    /// </summary>
    public static MessageV2ViewModel Add(SessionState session, Sender sender, string text, ConversationPart part,
        bool withOptions = true, List<string>? chosen = null)
    {
        var question = withOptions ? session.Current : null;
        var options = question?.Options ?? [];
        var message = new MessageV2ViewModel
        {
            MessageV2Id = Guid.NewGuid().ToString("N"),
            PromptId = PromptId(session.Project, session.Answers.Count),
            Sender = sender,
            Text = text,
            CreatedAt = DateTime.UtcNow,
            ConversationPart = part,
            Options = chosen is null ? options : options.Where(o => chosen.Contains(o.OptionId)).ToList(),
            ChoosableOptions = options.Count > 0,
            RequiredOptions = question?.RequiredOptions == true,
            FlagInfo = FlagUtilities.GenerateDummyFlagInfo([.. session.Project.FlagReasons])
        };
        session.View.Messages.Add(message);
        return message;
    }

    public static MessageV2ViewModel Ask(SessionState session) =>
        Add(session, Sender.System, session.Current!.Text, ConversationPart.Phrasing);

    public static BlockStream Reply(SessionState session, ReplyRequest request, Func<string, Func<Task>> signalModerated)
    {
        var view = session.View;
        var question = session.Current;
        if (question is null || view.InterviewStatus != InterviewStatus.Open)
            return Error;

        var project = session.Project;
        var text = request.Text ?? "";
        if (text.Trim().Length == 0 && request.Choices.Count == 0)
        {
            if (!session.RetryPending)
                return Error;
            session.RetryPending = false;
            var again = Ask(session);
            return new(again.Text, Block(session, again, null));
        }
        if (request.Choices.Any(c => question.Options.All(o => o.OptionId != c))
            || (question.RequiredOptions && request.Choices.Count == 0))
            return Error;
        if (Mentions(text, project.ContentFilterWords))
        {
            view.InterviewStatus = InterviewStatus.Completed;
            return new(null, new ContentFilterBlock());
        }

        var accepted = Add(session, Sender.Participant, text, ConversationPart.Phrasing, chosen: request.Choices);
        session.RetryPending = false;
        session.Answers.Add(text);
        var next = session.Current is null
            ? Add(session, Sender.System, "Thank you, that was the last question.", ConversationPart.Phrasing, false)
            : Ask(session);
        var block = Block(session, next, accepted);
        if (!Mentions(text, project.ModeratedWords))
            return new(next.Text, block);

        // Answered as usual, then set aside: the moderated question is current again.
        session.Answers.RemoveLast();
        session.RetryPending = true;
        Update(session);
        return new(next.Text, block, signalModerated(next.MessageV2Id));
    }

    public static BlockStream Regenerate(SessionState session, string messageId)
    {
        if (session.Current is null || session.View.InterviewStatus != InterviewStatus.Open)
            return Error;
        session.View.Messages.RemoveAll(m => m.MessageV2Id == messageId);
        session.RetryPending = true;
        var retry = Add(session, Sender.System, "Let's keep this interview respectful. Please answer the question again.",
            ConversationPart.PhrasingPhaseRetry, false);
        return new(retry.Text, Block(session, retry, null));
    }

    public static BlockStream Clarify(SessionState session, ClarifyRequest request)
    {
        var question = session.Current;
        if (question is null || session.View.InterviewStatus != InterviewStatus.Open || string.IsNullOrWhiteSpace(request.Text))
            return Error;
        var accepted = Add(session, Sender.Participant, request.Text, ConversationPart.Clarify, false);
        var next = Add(session, Sender.System, question.Clarification ?? "In other words: " + question.Text, ConversationPart.Clarify);
        return new(next.Text, new ClarifyResponseBlock { NextMessage = next, AcceptedMessage = accepted });
    }

    /// <summary>
    /// Brings progress, engagement and status up to date. Engagement is twice the average length of the
    /// text answers, at most 100.
    /// </summary>
    private static void Update(SessionState session)
    {
        var view = session.View;
        var texts = session.Answers.Where(a => a.Length > 0).ToList();
        var done = session.Current is null;
        view.ProgressPercent = Math.Round(100.0 * session.Answers.Count / session.Project.Questions.Count);
        view.EngagementScore = texts.Count == 0 ? 0 : Math.Min(100, Math.Round(texts.Average(a => a.Length) * 2));
        view.InterviewStatus = done ? InterviewStatus.Completed : InterviewStatus.Open;
        view.RedirectUrl = done ? session.Project.RedirectUrl : null;
    }

    private static ReplyResponseBlock Block(SessionState session, MessageV2ViewModel next, MessageV2ViewModel? accepted)
    {
        Update(session);
        var view = session.View;
        return new ReplyResponseBlock
        {
            NextMessage = next,
            AcceptedMessage = accepted,
            ProgressPercent = view.ProgressPercent,
            EngagementScore = view.EngagementScore,
            InterviewStatus = view.InterviewStatus,
            RedirectUrl = view.RedirectUrl
        };
    }

    private static bool Mentions(string text, List<string> words) =>
        words.Any(w => Regex.IsMatch(text, $@"\b{Regex.Escape(w)}\b", RegexOptions.IgnoreCase));
}
