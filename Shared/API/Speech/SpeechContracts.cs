namespace Shared.API.Speech;

public class ChooseSpeechInterviewModeRequest
{
    public bool EnableSpeech { get; set; }
}

public class TextToSpeechRequest
{
    public string Text { get; set; } = "";
}

/// <summary>
/// Audio is a WAV file.
/// </summary>
public class TextToSpeechResponse
{
    public byte[] Audio { get; set; } = [];
}

/// <summary>
/// Audio is a 16 kHz mono WAV file.
/// </summary>
public class SpeechToTextRequest
{
    public byte[] Audio { get; set; } = [];
}

public class SpeechToTextResponse
{
    public string Text { get; set; } = "";
}
