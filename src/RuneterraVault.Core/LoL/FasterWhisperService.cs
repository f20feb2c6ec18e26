/*
 * Runs speech-to-text through a long-lived Python worker process that exchanges one JSON object
 * per line over stdin and stdout, and turns its segments into SRT text. The service finds an
 * interpreter and the worker script, starts the worker on first use or when it has exited or a
 * command was cancelled, waits for its ready line, then sends ping, init or transcribe commands
 * and reads one reply line per command into WhisperResult. A one-slot semaphore serialises the
 * public calls, since replies are paired with commands purely by order. The model and device last
 * loaded are remembered so init is sent only when they change. DisposeAsync asks the worker to
 * quit and kills it if it lingers.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.LoL;

/// <summary>
/// One timed piece of transcript; FormatSrtTime treats Start and End as seconds.
/// </summary>
public sealed class TranscriptSegment
{
    [JsonPropertyName("start")]
    public double Start { get; set; }

    [JsonPropertyName("end")]
    public double End { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}

/// <summary>
/// One reply shape serves every command; properties missing from a reply keep their defaults, and
/// Ok with Error carries failure.
/// </summary>
public sealed class WhisperResult
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("language")]
    public string Language { get; set; } = "";

    [JsonPropertyName("language_probability")]
    public double LanguageProbability { get; set; }

    [JsonPropertyName("duration")]
    public double Duration { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("segments")]
    public List<TranscriptSegment> Segments { get; set; } = new();

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("compute_type")]
    public string? ComputeType { get; set; }
}

/// <summary>
/// 调用 tools/whisper_worker.py 的 faster-whisper 离线字幕工作进程。
/// 自动镜像 hf-mirror.com。
/// </summary>
public sealed class FasterWhisperService : IAsyncDisposable
{
    private readonly AppSettingsStore _settings;
    /// <summary>
    /// _proc, _stdin and _stdout describe the running worker; _stdout is set only after the ready
    /// line, and a null _stdout makes EnsureStartedAsync start a new worker.
    /// </summary>
    private Process? _proc;
    private StreamWriter? _stdin;
    private StreamReader? _stdout;
    /// <summary>
    /// Model and device initialised in the current worker; cleared whenever a worker is started, so
    /// the next transcription sends init again.
    /// </summary>
    private string? _loadedModel;
    private string? _loadedDevice;
    /// <summary>
    /// Held around every exchange with the worker so two commands never interleave on the pipes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FasterWhisperService(AppSettingsStore settings)
    {
        _settings = settings;
    }

    /// <summary>查找 tools/whisper_worker.py，从应用目录向上搜索。</summary>
    public static string? FindWorkerScript()
    {
        // Checks the base directory and up to five parents, looking in tools and desktop/tools at
        // each level; the first existing file wins.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (var i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            var p = Path.Combine(dir.FullName, "tools", "whisper_worker.py");
            if (File.Exists(p)) return p;

            p = Path.Combine(dir.FullName, "desktop", "tools", "whisper_worker.py");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>查找 Python 解释器。优先级：设置 → 固定安装位置 → PATH。</summary>
    public static string? FindPython(AppSettingsStore settings)
    {
        // The configured interpreter is used only if that file exists; otherwise the fixed
        // locations, then PATH, are tried.
        if (!string.IsNullOrWhiteSpace(settings.Current.PythonExecutable) &&
            File.Exists(settings.Current.PythonExecutable))
        {
            return settings.Current.PythonExecutable;
        }

        string[] fallbacks =
        [
            @"D:\python\python.exe",
            @"C:\Python311\python.exe",
            @"C:\Python312\python.exe",
        ];
        foreach (var f in fallbacks)
        {
            if (File.Exists(f)) return f;
        }

        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in paths)
        {
            // Each PATH entry is tried in order for python.exe on Windows and python3 elsewhere.
            var p = Path.Combine(dir.Trim(), OperatingSystem.IsWindows() ? "python.exe" : "python3");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>检测 faster-whisper 是否可用并返回设备信息。</summary>
    public async Task<(bool Ok, string Message)> ProbeAsync(CancellationToken ct = default)
    {
        // Cancellation while waiting for the gate is thrown, but any failure after it, including a
        // failed start, comes back as (false, message).
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await EnsureStartedAsync(ct).ConfigureAwait(false);
            var resp = await SendCommandAsync(new { cmd = "ping", id = "ping" }, ct).ConfigureAwait(false);
            return resp.Ok
                ? (true, $"faster-whisper 就绪 ({resp.Device}/{resp.ComputeType})")
                : (false, resp.Error ?? "未知错误");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>转写一个 WAV 文件。首次调用会加载模型。</summary>
    public async Task<WhisperResult> TranscribeAsync(
        string wavFilePath,
        string language = "zh",
        string? model = null,
        string? device = null,
        string? initialPrompt = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Empty or whitespace arguments fall back to the stored settings.
        var modelName = string.IsNullOrWhiteSpace(model) ? _settings.Current.WhisperModel : model;
        var dev = string.IsNullOrWhiteSpace(device) ? _settings.Current.WhisperDevice : device;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            progress?.Report("正在启动 faster-whisper 工作进程...");
            await EnsureStartedAsync(ct).ConfigureAwait(false);

            // Compared case-insensitively; after a worker restart both stored values are null, so
            // init is always sent.
            if (!string.Equals(_loadedModel, modelName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_loadedDevice, dev, StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report($"正在加载模型 {modelName} ({dev})...");
                var initResp = await SendCommandAsync(
                    new { cmd = "init", id = Guid.NewGuid().ToString("N"), model = modelName, device = dev, compute_type = "auto" },
                    ct).ConfigureAwait(false);
                if (!initResp.Ok)
                    throw new InvalidOperationException($"初始化 faster-whisper 模型失败: {initResp.Error}");
                // Stored only after a successful init, so a failed init is retried on the next
                // call.
                _loadedModel = modelName;
                _loadedDevice = dev;
            }

            progress?.Report($"正在转写 {Path.GetFileName(wavFilePath)}...");
            var id = Guid.NewGuid().ToString("N");
            var resp = await SendCommandAsync(
                new { cmd = "transcribe", id, file = wavFilePath, language = string.IsNullOrWhiteSpace(language) ? "auto" : language,
                      initial_prompt = initialPrompt, vad_filter = true, beam_size = 5 },
                ct).ConfigureAwait(false);

            if (!resp.Ok)
                throw new InvalidOperationException($"faster-whisper 转写失败: {resp.Error}");
            return resp;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureStartedAsync(CancellationToken ct)
    {
        // Reused only while the process is alive and both streams are set; a cancelled command
        // leaves _stdout null and forces a restart.
        if (_proc is { HasExited: false } && _stdin is not null && _stdout is not null)
            return;

        var python = FindPython(_settings)
            ?? throw new InvalidOperationException("未找到可用的 Python 解释器");
        var script = FindWorkerScript()
            ?? throw new FileNotFoundException("未找到 tools/whisper_worker.py");

        // UTF-8 without a byte-order mark on both pipes, so no mark precedes the first JSON line
        // in either direction.
        var utf8NoBom = new UTF8Encoding(false);
        var psi = new ProcessStartInfo(python)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = utf8NoBom,
            StandardOutputEncoding = utf8NoBom,
        };

        // 中国镜像
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("HF_ENDPOINT")))
            psi.Environment["HF_ENDPOINT"] = "https://hf-mirror.com";
        // Both variables go only into the worker's environment, not into this process.
        psi.Environment["HF_HUB_DISABLE_XET"] = "1";

        // Without unbuffered output a reply could sit in the worker's buffer while ReadLineAsync
        // waits for it.
        psi.ArgumentList.Add("-u"); // 无缓冲
        psi.ArgumentList.Add(script);

        // The worker being replaced is released; the new one has no model loaded yet, and its
        // replies are read only once it has said it is ready.
        if (_proc is not null)
        {
            // Kill(true) ends the whole process tree of the old worker.
            if (!_proc.HasExited) _proc.Kill(true);
            _proc.Dispose();
        }
        // Cleared before starting, so if the start or the ready check throws, _stdout stays null
        // and the next call tries again.
        _stdout = null;
        _loadedModel = _loadedDevice = null;
        _proc = Process.Start(psi) ?? throw new InvalidOperationException("启动 faster-whisper 工作进程失败");
        _stdin = _proc.StandardInput;
        // The error stream is drained from the start, so a worker that writes much there never
        // blocks on a full pipe.
        var stderr = _proc.StandardError.ReadToEndAsync();

        // 等待 ready
        var line = await _proc.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("faster-whisper 工作进程意外退出: " + await stderr.ConfigureAwait(false));
        // The first line must be JSON with ready true; a non-JSON line throws from Parse, and a
        // not-ready line reports its error property or the raw line.
        using var doc = JsonDocument.Parse(line);
        if (!doc.RootElement.TryGetProperty("ready", out var ready) || !ready.GetBoolean())
        {
            var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : line;
            throw new InvalidOperationException(err ?? "faster-whisper 未就绪");
        }
        _stdout = _proc.StandardOutput;
    }

    private async Task<WhisperResult> SendCommandAsync(object payload, CancellationToken ct)
    {
        if (_stdin is null || _stdout is null)
            throw new InvalidOperationException("Whisper 工作进程未运行");

        var json = JsonSerializer.Serialize(payload);
        // Each command is one line, flushed at once so the worker sees it without waiting for more
        // input.
        await _stdin.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false);
        await _stdin.FlushAsync(ct).ConfigureAwait(false);

        string? line;
        try
        {
            // The next line read is taken as the reply to this command, which holds only while the
            // gate allows one command at a time.
            line = await _stdout.ReadLineAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The reply of a cancelled command would answer the next one, so the next call starts
            // a fresh worker.
            _stdout = null;
            throw;
        }
        // A null line means the worker closed its output, reported as EndOfStreamException; a JSON
        // null reply becomes InvalidDataException.
        return JsonSerializer.Deserialize<WhisperResult>(line ?? throw new EndOfStreamException("faster-whisper 工作进程返回空响应"))
            ?? throw new InvalidDataException("无法解析 faster-whisper 返回 JSON");
    }

    /// <summary>把段列表序列化成 SRT 文本。</summary>
    public static string FormatSrt(IEnumerable<TranscriptSegment> segments, string fallbackText = "", double fallbackDuration = 3.0)
    {
        var list = segments.ToList();
        // With no segments but some fallback text, one cue from 0 to at least 1 second is made; a
        // fallbackDuration of 0.4 gives 00:00:00,000 --> 00:00:01,000.
        if (list.Count == 0 && !string.IsNullOrWhiteSpace(fallbackText))
        {
            list.Add(new TranscriptSegment { Start = 0, End = Math.Max(1.0, fallbackDuration), Text = fallbackText });
        }

        var sb = new StringBuilder();
        for (var i = 0; i < list.Count; i++)
        {
            // Each cue is a 1-based index, a time line, the text, then a blank line.
            sb.AppendLine((i + 1).ToString());
            sb.AppendLine($"{FormatSrtTime(list[i].Start)} --> {FormatSrtTime(list[i].End)}");
            sb.AppendLine(list[i].Text);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string FormatSrtTime(double seconds)
    {
        // Negative times clamp to zero and hours come from TotalHours so they do not wrap at a
        // day; 3725.5 s gives 01:02:05,500.
        var ts = TimeSpan.FromSeconds(Math.Max(0.0, seconds));
        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00},{ts.Milliseconds:000}";
    }

    public async ValueTask DisposeAsync()
    {
        if (_proc is not null)
        {
            try
            {
                // The worker gets a quit line and up to 1.5 seconds to exit before its tree is
                // killed; errors here are ignored so the process and the gate are still disposed.
                if (!_proc.HasExited && _stdin is not null)
                {
                    await _stdin.WriteLineAsync("{\"cmd\":\"quit\"}").ConfigureAwait(false);
                    await _stdin.FlushAsync().ConfigureAwait(false);
                    _proc.WaitForExit(1500);
                }
                if (!_proc.HasExited) _proc.Kill(true);
            }
            catch { /* ignore */ }
            _proc.Dispose();
            _proc = null;
        }
        _gate.Dispose();
    }
}
