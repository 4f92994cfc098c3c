using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Whisper.net;

namespace ConnectIVRTester;

/// <summary>
/// Automatic transcript of a call recording using the local Whisper model. No audio ever leaves
/// the PC: the recording's MP3 is decoded, each channel is transcribed separately, and the text is
/// saved next to the MP3 as a .txt file.
/// </summary>
public static class RecordingTranscriber
{
    /// <summary>
    /// Every sample index in this class is derived from this rate, so a segment time of 2.5 s maps
    /// to sample 40000.
    /// </summary>
    private const int WhisperSampleRate = 16000;   // Whisper models expect 16kHz mono
    /// <summary>
    /// The same threshold is used for a whole channel and for a single segment, so raising it can
    /// silence a quiet tester channel entirely.
    /// </summary>
    private const float SilenceRms = 0.004f;       // below this, skip the channel / segment entirely

    /// <summary>
    /// Model files are large and a fixed timeout would abort a slow download part-way; cancellation
    /// comes only from the caller's token.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Serialises model loading so that concurrent transcriptions never load or dispose the shared
    /// factory at the same time.
    /// </summary>
    private static readonly SemaphoreSlim FactoryLock = new(1, 1);
    private static WhisperFactory? _factory;
    private static string? _factoryModelPath;

    /// <summary>Folder holding downloaded whisper.cpp ggml models.</summary>
    public static string ModelsDir => Path.Combine(AppPaths.AppDataRoot, "Models");

    /// <summary>Path of the model file for a given Whisper model name (e.g. "base.en").</summary>
    public static string ModelPath(string modelName) =>
        Path.Combine(ModelsDir, "ggml-" + SanitizeModelName(modelName) + ".bin");

    // Model names are re-sanitised before being used to build a file path.
    private static string SanitizeModelName(string modelName) =>
        Regex.IsMatch(modelName ?? "", "^[a-z0-9.\\-]+$") ? modelName : "base.en";

    /// <summary>Downloads the model if it isn't already there. Returns false only if the download fails.</summary>
    public static async Task<bool> EnsureModelAsync(string modelName, Action<string> log, CancellationToken ct = default)
    {
        string path = ModelPath(modelName);
        if (File.Exists(path)) return true;
        Directory.CreateDirectory(ModelsDir);
        string url = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-" +
                     SanitizeModelName(modelName) + ".bin";
        // Data is written to a side file and renamed only when complete, so an interrupted
        // download never satisfies the File.Exists check above.
        string partPath = path + ".part";
        log($"Downloading speech-to-text model ({SanitizeModelName(modelName)}) - one-time setup, this can take a minute...");
        try
        {
            using var response = await DownloadHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                log($"Couldn't download the speech-to-text model (HTTP {(int)response.StatusCode}). " +
                    $"You can download it manually from {url} and save it as {path}.");
                return false;
            }
            long? total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(partPath))
            {
                byte[] buffer = new byte[81920];
                long received = 0;
                int lastReportedPct = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    if (total > 0)
                    {
                        // Progress is reported in 25% steps: at 57% the reported value is 50, and
                        // the next line appears only once 75% is reached. Nothing is logged at
                        // 100%, so the "saved" message is the last line.
                        int pct = (int)(received * 100 / total.Value);
                        if (pct >= lastReportedPct + 25 && pct < 100)
                        {
                            lastReportedPct = pct - (pct % 25);
                            log($"Model download {lastReportedPct}%...");
                        }
                    }
                }
            }
            // This runs after both streams are closed, so the finished file is no longer held open
            // when it is renamed.
            File.Move(partPath, path, overwrite: true);
            log($"Speech-to-text model saved to {path}.");
            return true;
        }
        catch (Exception ex)
        {
            // Cleanup is best-effort; a failure to delete must not replace the original error.
            try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
            log($"Couldn't download the speech-to-text model: {ex.Message}. " +
                $"You can download it manually from {url} and save it as {path}.");
            return false;
        }
    }

    /// <summary>
    /// Transcribes an MP3 recording. Throws on real failures (e.g. model missing); the caller
    /// wraps this in its own try/catch since transcription is best-effort.
    /// </summary>
    public static async Task<List<TranscriptLine>> TranscribeAsync(string mp3Path, TranscriptionSettings settings,
        IReadOnlyList<Step>? scriptSteps = null, CancellationToken ct = default)
    {
        // The tester's own voice steps, used to tell the tester's channel apart from the IVR's.
        var testerSpokenText = scriptSteps?
            .Where(s => s.Type == StepType.Voice && !string.IsNullOrWhiteSpace(s.Value))
            .Select(s => s.Value)
            .ToList();

        string modelPath = ModelPath(settings.ModelName);
        WhisperFactory factory = await GetFactoryAsync(modelPath);
        // Decoding and resampling the whole file happens off the calling thread.
        float[][] channels = await Task.Run(() => DecodeToChannels(mp3Path), ct);

        var perChannel = new List<List<TranscriptLine>>();
        for (int c = 0; c < channels.Length; c++)
        {
            float[] samples = channels[c];
            var lines = new List<TranscriptLine>();
            // The list is added before the silence check so that the position of each list still
            // matches its channel number, which AssignSpeakers relies on.
            perChannel.Add(lines);
            if (Rms(samples, 0, samples.Length) < SilenceRms) continue; // dead channel

            await Task.Run(async () =>
            {
                using var processor = factory.CreateBuilder().WithLanguage("en").Build();
                using var wav = new MemoryStream(ToWav16kMono(samples));
                await foreach (var segment in processor.ProcessAsync(wav, ct))
                {
                    string text = segment.Text?.Trim() ?? "";
                    if (IsNonSpeech(text)) continue;
                    // Converts segment times to sample indices, clamped so that timestamps past
                    // the end of the audio cannot index outside the array. The end value is never
                    // less than the start value.
                    int from = (int)Math.Clamp(segment.Start.TotalSeconds * WhisperSampleRate, 0, samples.Length);
                    int to = (int)Math.Clamp(segment.End.TotalSeconds * WhisperSampleRate, from, samples.Length);
                    // Drops segments whose own audio is near-silent even though Whisper returned
                    // text for them.
                    if (to - from > 0 && Rms(samples, from, to) < SilenceRms) continue;

                    // Whisper joins back-to-back utterances into ONE segment several seconds
                    // long, which would hide the gaps the matcher relies on. Re-locate them
                    // inside the segment's span and report the utterance's true extent.
                    TimeSpan start = segment.Start, end = segment.End;
                    // The word count sets how much voiced audio the kept utterance must cover.
                    var refined = LocateUtterance(samples, from, to, Words(text).Count);
                    if (refined != null)
                    {
                        (int rfrom, int rto) = refined.Value;
                        start = TimeSpan.FromSeconds(rfrom / (double)WhisperSampleRate);
                        end = TimeSpan.FromSeconds(rto / (double)WhisperSampleRate);
                    }
                    lines.Add(new TranscriptLine { Start = start, End = end, Text = text });
                }
            }, ct);
        }

        // Speakers must be assigned while lines are still grouped by channel, because flattening
        // below loses that grouping.
        AssignSpeakers(perChannel, testerSpokenText);

        var all = perChannel.SelectMany(l => l).OrderBy(l => l.Start).ToList();
        if (scriptSteps != null && scriptSteps.Count > 0)
            all = AddScriptSteps(all, scriptSteps);
        return all;
    }

    /// <summary>Writes the transcript next to the recording as a .txt file and returns its path.</summary>
    public static string SaveTranscriptFile(string mp3Path, IReadOnlyList<TranscriptLine> lines)
    {
        string txtPath = Path.ChangeExtension(mp3Path, ".txt");
        var sb = new StringBuilder();
        sb.AppendLine($"Transcript of {Path.GetFileName(mp3Path)}");
        sb.AppendLine($"Generated {DateTime.Now:yyyy-MM-dd HH:mm:ss} (automatic speech-to-text - may contain errors)");
        sb.AppendLine();
        foreach (var line in lines)
            sb.AppendLine(line.ToString());
        if (lines.Count == 0)
            sb.AppendLine("(no speech detected)");
        File.WriteAllText(txtPath, sb.ToString());
        return txtPath;
    }

    private static async Task<WhisperFactory> GetFactoryAsync(string modelPath)
    {
        await FactoryLock.WaitAsync();
        try
        {
            // The cached factory is reused only for the same model file; a different path disposes
            // it and loads the new one.
            if (_factory != null && _factoryModelPath == modelPath) return _factory;
            _factory?.Dispose();
            _factory = await Task.Run(() => WhisperFactory.FromPath(modelPath)); // model load is the slow part
            _factoryModelPath = modelPath;
            return _factory;
        }
        finally
        {
            FactoryLock.Release();
        }
    }

    /// <summary>Decodes the MP3 into one 16kHz mono float channel per recorded audio channel.</summary>
    private static float[][] DecodeToChannels(string mp3Path)
    {
        // MediaFoundationReader is the fallback for MP3 variants Mp3FileReader chokes on.
        WaveStream reader;
        // If Mp3FileReader throws, the file is opened a second time with the other reader.
        try { reader = new Mp3FileReader(mp3Path); }
        catch { reader = new MediaFoundationReader(mp3Path); }

        using (reader)
        {
            int channels = reader.WaveFormat.Channels;
            ISampleProvider provider = reader.ToSampleProvider();
            if (provider.WaveFormat.SampleRate != WhisperSampleRate)
                provider = new WdlResamplingSampleProvider(provider, WhisperSampleRate);

            var buffers = Enumerable.Range(0, channels).Select(_ => new List<float>()).ToArray();
            // Samples are interleaved by channel, so index modulo channel count picks the channel.
            // The buffer holds a whole number of frames for that reason.
            var buf = new float[WhisperSampleRate * channels]; // ~1 second at a time
            int read;
            while ((read = provider.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < read; i++)
                    buffers[i % channels].Add(buf[i]);
            return buffers.Select(b => b.ToArray()).ToArray();
        }
    }

    /// <summary>Packs float samples into a 16kHz 16-bit mono WAV stream Whisper can read.</summary>
    private static byte[] ToWav16kMono(float[] samples)
    {
        // Two bytes per 16-bit sample.
        int dataLen = samples.Length * 2;
        using var ms = new MemoryStream(44 + dataLen);
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size excludes the 8-byte RIFF header: 44 - 8 = 36 bytes of header plus the
        // data.
        w.Write(36 + dataLen);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1);                              // PCM
        w.Write((short)1);                              // mono
        w.Write(WhisperSampleRate);
        w.Write(WhisperSampleRate * 2);                 // byte rate
        w.Write((short)2);                              // block align
        w.Write((short)16);                             // bits per sample
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataLen);
        foreach (float s in samples)
            w.Write((short)(Math.Clamp(s, -1f, 1f) * 32767f));
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Re-locates the individual utterances inside a (possibly merged) Whisper segment using a
    /// voice-activity measure: speech has clearly higher frame energy than the quiet
    /// background of the recording. Returns null when no utterance is found,
    /// in which case the caller keeps the segment's own extent.
    /// </summary>
    private static (int From, int To)? LocateUtterance(float[] samples, int from, int to, int wordCount)
    {
        // At 16 kHz, 320 samples are 20 ms.
        const int frame = 320;                  // 20ms
        const float voice = 0.012f;             // voiced frame energy (clearly above the noise floor)
        const int gapFrames = 35;               // ~700ms of silence ends an utterance
        const int minFrames = 8;                // 160ms, ignore clicks
        var spans = new List<(int From, int To)>();
        int segStart = -1, lastVoiced = -1;
        for (int frameStart = from; frameStart + frame <= to; frameStart += frame)
        {
            bool isVoice = Rms(samples, frameStart, frameStart + frame) >= voice;
            if (isVoice)
            {
                // A pause longer than the end-of-utterance gap closes the current utterance.
                if (segStart >= 0 && (frameStart - lastVoiced) / frame > gapFrames)
                {
                    spans.Add((segStart, lastVoiced + frame));
                    segStart = -1;
                }
                if (segStart < 0) segStart = frameStart;
                lastVoiced = frameStart;
            }
        }
        // Closes an utterance still open at the end of the span.
        if (segStart >= 0) spans.Add((segStart, lastVoiced + frame));

        // Spans shorter than 8 frames are discarded before choosing.
        spans.RemoveAll(s => (s.To - s.From) / frame < minFrames);
        if (spans.Count == 0) return null;

        // Several utterances merged into one segment occupy far more than their spoken length.
        // Keep the trailing run big enough to hold the words Whisper heard.
        double wordSampleBudget = Math.Max(0.5, wordCount * 0.3) * WhisperSampleRate;
        int first = spans.Count - 1;
        double voicedSamples = spans[first].To - spans[first].From;
        while (first > 0 && voicedSamples < wordSampleBudget * 0.6)
        {
            first--;
            voicedSamples += spans[first].To - spans[first].From;
        }
        // Span the internal pauses of the chosen run so it reads as one phrase.
        return (spans[first].From, spans[spans.Count - 1].To);
    }

    /// <summary>
    /// Puts the tester's own scripted steps (numeric answers, hang-up) into the timeline,
    /// resolving each voice response to the time at which it was heard in the recording.
    /// </summary>
    private static List<TranscriptLine> AddScriptSteps(List<TranscriptLine> lines, IReadOnlyList<Step> steps)
    {
        // Tester lines are relabelled here so they read distinctly from the estimated numeric and
        // hang-up entries.
        foreach (var line in lines.Where(l => l.IsTester))
            line.Speaker = "Tester Voice";
        var remaining = lines.Where(l => l.IsTester).OrderBy(l => l.Start).ToList();
        int searchFrom = 0;
        var testerLines = new List<TranscriptLine>();
        const double utteranceSeconds = 1.0; // rough speech length of one voice response
        // t is an estimated script clock in seconds. Matched voice lines pull it forward to their
        // real end time, so later estimates stay close to the recording.
        double t = 0;
        foreach (var step in steps)
        {
            // A step with no positive pause is assumed to wait 3 s.
            t += step.PauseSecondsBefore > 0 ? step.PauseSecondsBefore : 3;
            switch (step.Type)
            {
                case StepType.Numeric:
                    testerLines.Add(new TranscriptLine
                    {
                        Start = TimeSpan.FromSeconds(t), Speaker = "Tester Numeric", Text = step.Value, IsEstimated = true
                    });
                    // For example, "12W3" adds 0.5 + 0.5 + 1 + 0.5 = 2.5 s.
                    t += step.Value.Sum(ch => ch == 'W' ? 1.0 : 0.5); // W = 1s pause, anything else ~DTMF
                    break;
                case StepType.Voice:
                    var words = Words(step.Value);
                    int match = -1;
                    // Searching from searchFrom means each transcribed tester line is consumed at
                    // most once, in script order.
                    for (int i = searchFrom; i < remaining.Count; i++)
                    {
                        // A line is allowed to start up to 2 s before the estimate, to absorb
                        // drift in the estimated clock.
                        if (remaining[i].Start.TotalSeconds < t - 2) continue; // too early for this step
                        if (Words(remaining[i].Text).Any(words.Contains)) { match = i; break; }
                    }
                    if (match >= 0)
                    {
                        int last = match;
                        while (last + 1 < remaining.Count && Words(remaining[last + 1].Text).Any(words.Contains))
                            last++; // consecutive matching lines belong to the same response
                        t = Math.Max(t, remaining[last].End.TotalSeconds);
                        searchFrom = last + 1;
                    }
                    else
                    {
                        // An unheard response is estimated at 2.5 distinct words per second, with
                        // a minimum of 1 s; 5 words add 2 s.
                        t += Math.Max(utteranceSeconds, words.Count / 2.5);
                    }
                    break;
                // Hang-up does not advance t; it is the final marker.
                case StepType.HangUp:
                    testerLines.Add(new TranscriptLine
                    {
                        Start = TimeSpan.FromSeconds(t), Speaker = "Tester Hang Up", Text = "(script ends the call)", IsEstimated = true
                    });
                    break;
            }
        }
        return lines.Concat(testerLines).OrderBy(l => l.Start).ToList();
    }

    private static float Rms(float[] samples, int from, int to)
    {
        // An empty or inverted range reads as silence, which also avoids division by zero.
        if (to <= from) return 0;
        double sum = 0;
        for (int i = from; i < to; i++) sum += samples[i] * samples[i];
        return (float)Math.Sqrt(sum / (to - from));
    }

    /// <summary>Filters Whisper's non-speech annotations like [BLANK_AUDIO] or (static).</summary>
    private static bool IsNonSpeech(string text) =>
        string.IsNullOrWhiteSpace(text) || Regex.IsMatch(text, @"^\s*[\[\(\*].*[\]\)\*]\s*$");

    /// <summary>
    /// A call recording has two channels: one carries the tester's voice, the other the IVR's.
    /// Decide which is which by matching what was transcribed against the test script - the
    /// channel with the larger share of script words is the tester.
    /// </summary>
    private static void AssignSpeakers(List<List<TranscriptLine>> perChannel, IReadOnlyList<string>? testerSpokenText)
    {
        // With a single channel nobody can be told apart, so no line is marked as tester.
        if (perChannel.Count == 1)
        {
            foreach (var line in perChannel[0])
                line.Speaker = "Call";
            return;
        }
        var channelWords = perChannel.Select(lines => Words(string.Join(" ", lines.Select(l => l.Text)))).ToList();
        bool channel0HasText = channelWords[0].Count > 0;
        bool channel1HasText = channelWords[1].Count > 0;
        int testerIndex;
        // When exactly one channel has text, that channel is taken as the IVR and the silent one
        // as the tester.
        if (channel0HasText != channel1HasText)
        {
            testerIndex = channel0HasText ? 1 : 0; // only the IVR channel produced text
        }
        else
        {
            var script = Words(string.Join(" ", testerSpokenText ?? Array.Empty<string>()));
            double score0 = ScriptShare(channelWords[0], script), score1 = ScriptShare(channelWords[1], script);
            // Script-word shares must differ by more than 0.05 to decide, so 0.40 against 0.10
            // picks channel 0. Otherwise the channel with fewer distinct words is the tester, and
            // a tie gives channel 0.
            testerIndex = Math.Abs(score0 - score1) > 0.05 ? (score0 > score1 ? 0 : 1) : (channelWords[0].Count > channelWords[1].Count ? 1 : 0);
        }
        for (int i = 0; i < perChannel.Count; i++)
        {
            bool isTester = i == testerIndex;
            // Only channels 0 and 1 can be tester or IVR; any further channel gets a numbered
            // label.
            string speaker = i > 1 ? $"Channel {i + 1}" : (isTester ? "Tester" : "IVR");
            foreach (var line in perChannel[i])
            {
                line.Speaker = speaker;
                line.IsTester = isTester;
            }
        }
    }

    /// <summary>
    /// The share is the fraction of a channel's distinct words that appear in the script. It is 0
    /// when either set is empty.
    /// </summary>
    private static double ScriptShare(HashSet<string> channelWords, HashSet<string> scriptWords) =>
        channelWords.Count == 0 || scriptWords.Count == 0
            ? 0
            : channelWords.Count(scriptWords.Contains) / (double)channelWords.Count;

    /// <summary>
    /// Words are lowercased and must be 3 or more characters long. As a set, repeated words count
    /// once.
    /// </summary>
    private static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), "[a-z0-9']{3,}").Select(m => m.Value).ToHashSet();
}
