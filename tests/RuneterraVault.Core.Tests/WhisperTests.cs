/*
 * Tests FasterWhisperService end to end against a Python worker, using speech that espeak-ng
 * writes into a per-test temporary directory. Each test sets PYTHONPATH before it builds the
 * service, so the worker it starts either sees the stubs directory or lacks it. The tests check
 * the transcription result, that a model is loaded once and loaded again only for a different
 * model, and that a killed or cancelled worker is replaced and the next answer matches the next
 * request.
 */
using System.Diagnostics;
using RuneterraVault.Core.LoL;
using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.Tests;

public class WhisperTests
{
    private static readonly string Stubs = Path.Combine(VaultServerHost.RepoRoot, "stubs");

    /// <summary>
    /// Settings are stored in the temp directory and point at the system python3; a test may swap
    /// in another executable afterwards.
    /// </summary>
    private static AppSettingsStore Settings(TempDir dir)
    {
        var settings = new AppSettingsStore(dir["settings"]);
        settings.Current.PythonExecutable = "/usr/bin/python3";
        return settings;
    }

    /// <summary>
    /// Waits for espeak-ng to exit so the WAV is complete before it is read; the name lets one test
    /// keep several clips side by side.
    /// </summary>
    private static string Speak(TempDir dir, string text, string name = "speech.wav")
    {
        using var espeak = Process.Start("espeak-ng", ["-w", dir[name], text])!;
        espeak.WaitForExit();
        return dir[name];
    }

    [Fact]
    public async Task TranscribeReturnsTheSpokenWordsAndReloadsForAnotherModel()
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", Stubs);
        using var dir = new TempDir();
        string wav = Speak(dir, "hello world this is a simple test");
        var bytes = File.ReadAllBytes(wav);
        // Treats the first 44 bytes as a canonical WAV header and bytes 28 to 31 as the byte rate,
        // e.g. 160000 data bytes at 32000 bytes/s gives 5.0 s.
        double seconds = (bytes.Length - 44) / (double)BitConverter.ToInt32(bytes, 28);
        await using var whisper = new FasterWhisperService(Settings(dir));

        var steps = new List<string>();
        var result = await whisper.TranscribeAsync(wav, language: "en", model: "tiny", device: "cpu", progress: new SyncProgress(steps));

        Assert.True(result.Ok);
        Assert.Contains("simple", result.Text);
        Assert.Equal("en", result.Language);
        Assert.InRange(result.Duration, seconds - 0.1, seconds + 0.1);
        Assert.NotEmpty(result.Segments);
        // Pairs each segment with the next, so segments must be in order and must not overlap.
        Assert.All(result.Segments.Zip(result.Segments.Skip(1)), p => Assert.True(p.First.End <= p.Second.Start));
        Assert.All(result.Segments, s => Assert.True(s.Start < s.End));
        Assert.Contains("正在加载模型 tiny (cpu)...", steps);

        // The same model and device must reuse the loaded model and send no load message, while
        // switching to base must load again.
        steps.Clear();
        await whisper.TranscribeAsync(wav, language: "en", model: "tiny", device: "cpu", progress: new SyncProgress(steps));
        Assert.DoesNotContain(steps, s => s.StartsWith("正在加载模型"));
        await whisper.TranscribeAsync(wav, language: "en", model: "base", device: "cpu", progress: new SyncProgress(steps));
        Assert.Contains("正在加载模型 base (cpu)...", steps);

        Assert.Equal((true, "faster-whisper 就绪 (cpu/auto)"), await whisper.ProbeAsync());
        // A missing input file must come back as an InvalidOperationException that carries the "No
        // such file" error text.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => whisper.TranscribeAsync(dir["missing.wav"], "en"));
        Assert.Contains("No such file", missing.Message);
    }

    [Fact]
    public async Task ANoisyDeadOrCancelledWorkerIsStartedAfreshAndAnswersInStep()
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", Stubs);
        using var dir = new TempDir();
        // A python that starts slowly and writes more to its error stream than a pipe holds, as a
        // model download does.
        File.WriteAllText(dir["python"], $"#!/bin/sh\necho $$ > {dir["pid"]}\nsleep 0.5\nyes downloading | head -c 200000 >&2\nexec /usr/bin/python3 \"$@\"\n");
        File.SetUnixFileMode(dir["python"], UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var settings = Settings(dir);
        settings.Current.PythonExecutable = dir["python"];
        string simple = Speak(dir, "hello world this is a simple test");
        // The sentence is repeated eight times, which makes this clip much longer than the simple
        // one.
        string fox = Speak(dir, string.Concat(Enumerable.Repeat("the quick brown fox jumps over the lazy dog. ", 8)), "fox.wav");
        await using var whisper = new FasterWhisperService(settings);

        Assert.Contains("simple", (await whisper.TranscribeAsync(simple, "en").WaitAsync(TimeSpan.FromSeconds(30))).Text);

        // A worker that died is replaced by one that loads the model again; a cancelled start or
        // transcription leaves no reply behind for the next command.
        using (var worker = Process.GetProcessById(int.Parse(File.ReadAllText(dir["pid"]))))
        {
            worker.Kill();
            worker.WaitForExit();
        }
        // 200 ms is shorter than the script's 0.5 s sleep, so this cancels while the replacement
        // worker is still starting.
        using (var starting = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => whisper.TranscribeAsync(simple, "en", ct: starting.Token));
        Assert.Contains("simple", (await whisper.TranscribeAsync(simple, "en")).Text);

        using var busy = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => whisper.TranscribeAsync(fox, "en", ct: busy.Token));
        // The reply must be for the simple clip, not a leftover from the cancelled fox
        // transcription.
        Assert.Contains("simple", (await whisper.TranscribeAsync(simple, "en")).Text);
    }

    [Fact]
    public async Task ProbeReportsAWorkerThatCannotImportFasterWhisper()
    {
        // Clearing PYTHONPATH drops the stubs, so the probe must fail and its message must name
        // faster_whisper.
        Environment.SetEnvironmentVariable("PYTHONPATH", null);
        using var dir = new TempDir();
        await using var whisper = new FasterWhisperService(Settings(dir));

        var (ok, message) = await whisper.ProbeAsync();

        Assert.False(ok);
        Assert.Contains("faster_whisper", message);
    }
}
