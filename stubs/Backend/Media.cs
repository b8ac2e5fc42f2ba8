// Stand-in for the real backend (an AI interviewer, not available here): speech through local Debian programs.
using System.ComponentModel;
using System.Diagnostics;
using Shared.API.Speech;

namespace Backend;

public static class Media
{
    public static void MapMedia(this IEndpointRouteBuilder api)
    {
        api.MapPost("media/textToSpeech", async (TextToSpeechRequest request) =>
        {
            var wav = Path.GetTempFileName();
            try
            {
                var (failure, _) = await Run("espeak-ng", "espeak-ng", "-w", wav, "--", request.Text);
                return failure ?? Results.Ok(new TextToSpeechResponse { Audio = await File.ReadAllBytesAsync(wav) });
            }
            finally
            {
                File.Delete(wav);
            }
        });

        api.MapPost("media/speechToText", async (SpeechToTextRequest request) =>
        {
            var wav = Path.GetTempFileName();
            try
            {
                await File.WriteAllBytesAsync(wav, request.Audio);
                var (failure, output) = await Run("pocketsphinx and pocketsphinx-en-us",
                    "pocketsphinx_continuous", "-infile", wav, "-logfn", "/dev/null");
                return failure ?? Results.Ok(new SpeechToTextResponse { Text = string.Join(' ', output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) });
            }
            finally
            {
                File.Delete(wav);
            }
        });
    }

    /// <summary>
    /// Runs the program and returns its output, or a failure to answer with: 503 when the program is
    /// not installed (naming the Debian packages to install), 500 when it fails.
    /// </summary>
    private static async Task<(IResult? Failure, string Output)> Run(string packages, string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        Process process;
        try
        {
            process = Process.Start(info)!;
        }
        catch (Win32Exception)
        {
            return (Results.Text($"{program} is not installed; install the Debian package(s) {packages}.", statusCode: 503), "");
        }
        using (process)
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return process.ExitCode == 0
                ? (null, await output)
                : (Results.Text($"{program} failed ({process.ExitCode}): {await error}", statusCode: 500), "");
        }
    }
}
