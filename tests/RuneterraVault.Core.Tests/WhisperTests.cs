using System.Diagnostics;
using RuneterraVault.Core.LoL;
using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.Tests;

public class WhisperTests
{
    private static readonly string Stubs = Path.Combine(VaultServerHost.RepoRoot, "stubs");

    private static AppSettingsStore Settings(TempDir dir)
    {
        var settings = new AppSettingsStore(dir["settings"]);
        settings.Current.PythonExecutable = "/usr/bin/python3";
        return settings;
    }

    private static string Speak(TempDir dir, string text)
    {
        using var espeak = Process.Start("espeak-ng", ["-w", dir["speech.wav"], text])!;
        espeak.WaitForExit();
        return dir["speech.wav"];
    }

    [Fact]
    public async Task TranscribeReturnsTheSpokenWordsAndReloadsForAnotherModel()
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", Stubs);
        using var dir = new TempDir();
        string wav = Speak(dir, "hello world this is a simple test");
        var bytes = File.ReadAllBytes(wav);
        double seconds = (bytes.Length - 44) / (double)BitConverter.ToInt32(bytes, 28);
        await using var whisper = new FasterWhisperService(Settings(dir));

        var steps = new List<string>();
        var result = await whisper.TranscribeAsync(wav, language: "en", model: "tiny", device: "cpu", progress: new SyncProgress(steps));

        Assert.True(result.Ok);
        Assert.Contains("simple", result.Text);
        Assert.Equal("en", result.Language);
        Assert.InRange(result.Duration, seconds - 0.1, seconds + 0.1);
        Assert.NotEmpty(result.Segments);
        Assert.All(result.Segments.Zip(result.Segments.Skip(1)), p => Assert.True(p.First.End <= p.Second.Start));
        Assert.All(result.Segments, s => Assert.True(s.Start < s.End));
        Assert.Contains("正在加载模型 tiny (cpu)...", steps);

        steps.Clear();
        await whisper.TranscribeAsync(wav, language: "en", model: "tiny", device: "cpu", progress: new SyncProgress(steps));
        Assert.DoesNotContain(steps, s => s.StartsWith("正在加载模型"));
        await whisper.TranscribeAsync(wav, language: "en", model: "base", device: "cpu", progress: new SyncProgress(steps));
        Assert.Contains("正在加载模型 base (cpu)...", steps);

        Assert.Equal((true, "faster-whisper 就绪 (cpu/auto)"), await whisper.ProbeAsync());
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => whisper.TranscribeAsync(dir["missing.wav"], "en"));
        Assert.Contains("No such file", missing.Message);
    }

    [Fact]
    public async Task ProbeReportsAWorkerThatCannotImportFasterWhisper()
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", null);
        using var dir = new TempDir();
        await using var whisper = new FasterWhisperService(Settings(dir));

        var (ok, message) = await whisper.ProbeAsync();

        Assert.False(ok);
        Assert.Contains("faster_whisper", message);
    }
}
