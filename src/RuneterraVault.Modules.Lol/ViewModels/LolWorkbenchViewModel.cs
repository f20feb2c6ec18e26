/*
 * Drives the workbench: it scans a game data folder for champions and WAD archives, previews and
 * exports skins, browses and extracts WAD entries, and maps, plays, transcribes, exports and
 * cloud-syncs voice lines. Every list the UI shows is a filtered copy, rebuilt from a private
 * backing list when a filter or its source changes. Selection setters chain the loads: a champion
 * loads its skins, a skin loads its preview and then its voice mapping, and a WAD lists its
 * entries. Long operations pass through RunBusyAsync one at a time, with archive work on pool
 * threads and results applied through the dispatcher.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using RuneterraVault.Core.LoL;
using RuneterraVault.Core.Modular;
using RuneterraVault.Core.Services;
using System.Windows;
using WinMediaImageSource = System.Windows.Media.ImageSource;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;

namespace RuneterraVault.Modules.Lol.ViewModels;

/// <summary>
/// LoL 资源工作台主视图模型 — 整合 WAD 扫描与提取、SKN 3D 模型预览、资源导出、
/// CommunityDragon 哈希表同步、本地 faster-whisper 语音转写与云端台词/预设同步。
/// </summary>
public sealed partial class LolWorkbenchViewModel : ObservableObject, IDisposable
{
    private readonly VaultShellContext _shell;
    private readonly HashTableService _hashService;
    private readonly FasterWhisperService _whisper;
    /// <summary>
    /// Starts empty and is replaced whole by InitializeAsync or SyncHashTablesAsync. Entry listing,
    /// bin rendering, skin loading and voice mapping resolve hashed names through whichever table
    /// is held when they run.
    /// </summary>
    private NameTable _names = NameTable.Empty;
    /// <summary>
    /// _waveOut and _audioReader form one playback pair. StopAudio disposes both before a new clip
    /// opens, so at most one clip plays at a time.
    /// </summary>
    private IWavePlayer? _waveOut;
    private AudioFileReader? _audioReader;
    /// <summary>
    /// RunBusyAsync replaces this for each busy operation, and CancelOperation cancels it. Code
    /// inside a RunBusyAsync action can use _opCts! because it was just assigned.
    /// </summary>
    private CancellationTokenSource? _opCts;
    /// <summary>
    /// The unfiltered entries of the selected WAD. ApplyWadEntryFilter turns these into
    /// FilteredWadEntries rows.
    /// </summary>
    private readonly List<WadEntryItem> _currentWadAllEntries = new();
    /// <summary>
    /// Rebuilt with new row objects on every voice remap. ApplyVoiceFilter, the cloud sync and the
    /// cloud pull read from it.
    /// </summary>
    private readonly List<VoiceLineRowVm> _allVoiceLines = new();
    /// <summary>
    /// The backing list for Wads. RefreshWadFilterView copies the matching rows from here into the
    /// bound collection.
    /// </summary>
    private readonly List<WadNodeRow> _allWads = new();

    // ========================= 状态 Tab 路由 =========================
    [ObservableProperty] private int _activeTabIndex = 0;

    // ========================= WAD 扫描 & 提取 Tab =========================
    [ObservableProperty] private string _gameDataPath;
    /// <summary>
    /// Passed to WadScanner.ScanWads, so a change takes effect only at the next scan.
    /// </summary>
    [ObservableProperty] private bool _includeClientPlugins;
    [ObservableProperty] private string _hashStatus = "未加载哈希表";
    /// <summary>
    /// Only RunBusyAsync sets this. It is the gate against overlapping operations, and the module
    /// checks it before starting an initial load.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyMessage = "";
    [ObservableProperty] private double _progressPercent;

    // ========================= 英雄目录 Tab =========================
    public ObservableCollection<ChampionCatalogItem> Champions { get; } = new();
    /// <summary>
    /// Rebuilt from Champions by ApplyChampionFilter, which must run after Champions is repopulated
    /// or the list shows stale entries.
    /// </summary>
    public ObservableCollection<ChampionCatalogItem> FilteredChampions { get; } = new();
    public ObservableCollection<ChampionSkinNode> SelectedChampionSkins { get; } = new();
    [ObservableProperty] private string _championSearch = "";
    [ObservableProperty] private ChampionCatalogItem? _selectedChampion;
    [ObservableProperty] private ChampionSkinNode? _selectedSkin;
    [ObservableProperty] private WinMediaImageSource? _catalogSkinTexture;
    [ObservableProperty] private string _catalogSkinSummary = "";
    [ObservableProperty] private string _catalogBinText = "";

    // ========================= 语音事件 Tab =========================
    public ObservableCollection<string> VoiceLocales { get; } = new() { "zh_CN", "en_US" };
    /// <summary>
    /// Changing it remaps voice lines through OnSelectedVoiceLocaleChanged. The cloud pull also
    /// uses it as the locale to search.
    /// </summary>
    [ObservableProperty] private string _selectedVoiceLocale = "zh_CN";

    /// <summary>
    /// ApplyVoiceFilter treats "全部" as no group filter. Every other entry is compared
    /// case-insensitively with each row's SemanticGroup.
    /// </summary>
    public ObservableCollection<string> SemanticGroups { get; } = new() { "全部", "Ability", "Attack", "Move", "Interaction", "Joke", "Taunt", "Recall", "Death", "Kill", "Other", "Unmapped" };
    [ObservableProperty] private string _selectedSemanticGroup = "全部";
    [ObservableProperty] private string _voiceSearchText = "";

    [ObservableProperty] private bool _includeSfxInVoice;
    public ObservableCollection<VoiceLineRowVm> FilteredVoiceLines { get; } = new();
    [ObservableProperty] private VoiceLineRowVm? _selectedVoiceLine;
    [ObservableProperty] private string _voiceMappingSummary = "选择英雄与皮肤以解析语音事件映射";
    [ObservableProperty] private string _nowPlayingLabel = "未在播放";
    [ObservableProperty] private AudioOutputFormat _voiceExportFormat = AudioOutputFormat.Wav;

    // ========================= WAD 浏览 Tab =========================
    public ObservableCollection<WadNodeRow> Wads { get; } = new();
    public ObservableCollection<WadEntryRow> FilteredWadEntries { get; } = new();
    [ObservableProperty] private string _wadSearchText = "";
    [ObservableProperty] private WadNodeRow? _selectedWad;
    [ObservableProperty] private string _entrySearchText = "";
    /// <summary>
    /// "全部" disables the extension filter. Other values come from ExtensionFilters and are compared
    /// with WadEntryItem.Extension, which has no leading dot.
    /// </summary>
    [ObservableProperty] private string _entryExtensionFilter = "全部";
    [ObservableProperty] private WadEntryRow? _selectedWadEntry;
    [ObservableProperty] private WinMediaImageSource? _wadPreviewImage;
    [ObservableProperty] private string _wadPreviewText = "";
    [ObservableProperty] private string _wadPreviewMeta = "";
    [ObservableProperty] private bool _showWadImagePreview;
    [ObservableProperty] private bool _showWadModelPreview;
    /// <summary>
    /// PreviewWadEntryAsync leaves exactly one of the three Show flags true after every preview,
    /// including failures, which fall back to text.
    /// </summary>
    [ObservableProperty] private bool _showWadTextPreview = true;

    /// <summary>
    /// Entries are bare extensions compared without a dot, matching how PreviewWadEntryAsync
    /// switches on the same values.
    /// </summary>
    public ObservableCollection<string> ExtensionFilters { get; } = new() { "全部", "tex", "dds", "skn", "skl", "bin", "bnk", "wpk", "json", "txt" };

    // ========================= 导出 & 预设 Tab =========================
    [ObservableProperty] private string _exportOutputDir;
    /// <summary>
    /// These export switches are passed into ExtractionJobOptions, and all but the overwrite flag
    /// are also saved into cloud presets.
    /// </summary>
    [ObservableProperty] private bool _exportConvertTextures = true;
    [ObservableProperty] private bool _exportConvertBin = true;
    [ObservableProperty] private bool _exportModelsGlb = true;
    [ObservableProperty] private bool _exportOverwrite = true;
    [ObservableProperty] private string _presetName = "英雄全量提取";
    public ObservableCollection<string> ExportLogs { get; } = new();
    public ObservableCollection<RemotePresetRecord> CloudPresets { get; } = new();

    // ========================= 语音转写选项 =========================
    public ObservableCollection<string> WhisperModels { get; } = new() { "tiny", "base", "small", "medium", "large-v3" };
    /// <summary>
    /// Seeded from settings, and written back to settings each time a transcription batch starts.
    /// </summary>
    [ObservableProperty] private string _selectedWhisperModel;
    public ObservableCollection<string> WhisperDevices { get; } = new() { "auto", "cuda", "cpu" };
    [ObservableProperty] private string _selectedWhisperDevice;

    /// <summary>
    /// Raised with a model and its main texture from the skin preview, or with a model and a null
    /// texture from the WAD entry preview. The view picks the target viewport.
    /// </summary>
    public event Action<DecodedModel?, DecodedTexture?>? PreviewModelUpdated;

    public LolWorkbenchViewModel(VaultShellContext shell)
    {
        _shell = shell;
        // Both services share the shell settings. The hash service also uses the API client to
        // sync name tables.
        _hashService = new HashTableService(shell.Settings, shell.ApiClient);
        _whisper = new FasterWhisperService(shell.Settings);

        // A non-blank RUNETERRAVAULT_GAME_DATA overrides the saved default path. ScanGameDataAsync
        // then stops persisting the path so the override never replaces the saved value.
        var envGame = Environment.GetEnvironmentVariable("RUNETERRAVAULT_GAME_DATA");
        _gameDataPath = !string.IsNullOrWhiteSpace(envGame) ? envGame : shell.Settings.Current.DefaultGameDataPath;
        // When no export directory was saved, output goes to a RuneterraVault_Export folder on the
        // desktop.
        _exportOutputDir = string.IsNullOrWhiteSpace(shell.Settings.Current.LastExportDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RuneterraVault_Export")
            : shell.Settings.Current.LastExportDirectory;

        _selectedWhisperModel = shell.Settings.Current.WhisperModel;
        _selectedWhisperDevice = shell.Settings.Current.WhisperDevice;
    }

    // ========================= 异步核心协同调度 =========================

    public async Task InitializeAsync()
    {
        // The name table loads on a pool thread. AppendLog posts to the dispatcher itself, so it
        // can be passed in as the progress callback.
        await Task.Run(() => _names = _hashService.LoadBestAvailable(AppendLog));
        // A WadPathCount of zero means no usable table was found, and the status prompts a manual
        // sync instead.
        HashStatus = _names.WadPathCount > 0 ? $"哈希表已就绪 ({_names.WadPathCount:N0} 路径)" : "未找到本地哈希表，可点击同步";

        // Scanning only when the folder exists avoids the "目录不存在" toast that ScanGameDataAsync
        // would otherwise raise at startup.
        if (Directory.Exists(GameDataPath))
        {
            await ScanGameDataAsync();
        }
    }

    [RelayCommand]
    private void BrowseGameData()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择英雄联盟 Game\\DATA 或安装根目录",
            InitialDirectory = Directory.Exists(GameDataPath) ? GameDataPath : ""
        };
        if (dialog.ShowDialog() == true)
        {
            GameDataPath = dialog.FolderName;
            // The chosen folder is saved at once, but nothing is scanned until the scan command
            // runs.
            _shell.Settings.Current.DefaultGameDataPath = GameDataPath;
            _shell.Settings.Save();
        }
    }

    [RelayCommand]
    private void BrowseExportDir()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择导出输出目录",
            InitialDirectory = Directory.Exists(ExportOutputDir) ? ExportOutputDir : ""
        };
        if (dialog.ShowDialog() == true)
        {
            ExportOutputDir = dialog.FolderName;
            // Saved so the next session's constructor picks this folder instead of the desktop
            // default.
            _shell.Settings.Current.LastExportDirectory = ExportOutputDir;
            _shell.Settings.Save();
        }
    }

    [RelayCommand]
    private async Task ScanGameDataAsync()
    {
        // A missing folder is reported before RunBusyAsync, so it never sets IsBusy.
        if (!Directory.Exists(GameDataPath))
        {
            _shell.ShowToast("目录不存在", GameDataPath);
            return;
        }

        // 持久化用户最近一次选择的游戏路径
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("RUNETERRAVAULT_GAME_DATA")))
        {
            // Skipped while the environment variable supplies the path, so an override is never
            // saved as the default.
            _shell.Settings.Current.DefaultGameDataPath = GameDataPath;
            _shell.Settings.Save();
        }

        await RunBusyAsync("正在扫描游戏资源归档...", async () =>
        {
            // Champion discovery and the WAD scan run one after the other on pool threads. Their
            // results are applied together in one dispatcher block below, so the UI never shows
            // half of a scan.
            var champs = await Task.Run(() => ChampionCatalogService.DiscoverChampions(GameDataPath));
            var wads = await Task.Run(() => WadScanner.ScanWads(GameDataPath, IncludeClientPlugins));

            Application.Current.Dispatcher.Invoke(() =>
            {
                Champions.Clear();
                foreach (var c in champs) Champions.Add(c);
                ApplyChampionFilter();

                _allWads.Clear();
                foreach (var w in wads)
                {
                    // The display label is the relative path, so the WAD search matches against
                    // relative paths rather than the size and count sub-label.
                    _allWads.Add(new WadNodeRow(w, w.RelativePath, $"{w.SizeLabel} · {w.EntryCount:N0} 项"));
                }
                RefreshWadFilterView();

                // The first champion is picked only when none is selected. Assigning it fires
                // OnSelectedChampionChanged, which starts the skin, preview and voice-mapping
                // chain.
                if (Champions.Count > 0 && SelectedChampion == null)
                {
                    SelectedChampion = Champions[0];
                }
            });
            AppendLog($"扫描完成：{champs.Count} 位英雄，{wads.Count} 个 WAD 归档");
        });
    }

    [RelayCommand]
    private async Task SyncHashTablesAsync()
    {
        await RunBusyAsync("正在同步 CommunityDragon 哈希表...", async () =>
        {
            // Progress<T> captures the synchronization context it is created on, so when a
            // UI-thread command creates it, these handlers run on the UI thread.
            var progress = new Progress<string>(msg =>
            {
                BusyMessage = msg;
                AppendLog(msg);
            });
            // Replaces the shared table. Only the selected champion is reloaded below, so a WAD
            // entry list already shown keeps its old names until a WAD is selected again.
            _names = await _hashService.SyncFromServerOrGitHubAsync(progress, _opCts!.Token);
            HashStatus = $"哈希表已就绪 ({_names.WadPathCount:N0} 路径)";
            _shell.ShowToast("哈希表同步完成", $"共 {_names.WadPathCount:N0} 条路径");

            if (SelectedChampion != null)
            {
                // Awaited inside the busy section. The skin preview it triggers through
                // SelectedSkin runs fire-and-forget, outside IsBusy.
                await LoadChampionDetailsAsync(SelectedChampion);
            }
        });
    }

    /// <summary>
    /// Loads the skin list on a pool thread and swaps it into SelectedChampionSkins. Errors are
    /// logged rather than rethrown because callers fire and forget it.
    /// </summary>
    private async Task LoadChampionDetailsAsync(ChampionCatalogItem champ)
    {
        try
        {
            var skins = await Task.Run(() => ChampionCatalogService.LoadChampionSkins(champ, _names));
            Application.Current.Dispatcher.Invoke(() =>
            {
                SelectedChampionSkins.Clear();
                foreach (var s in skins) SelectedChampionSkins.Add(s);
                // Becomes null when the champion has no skins. OnSelectedSkinChanged then returns
                // early, so the previous skin's preview stays on screen.
                SelectedSkin = skins.FirstOrDefault();
            });
        }
        catch (Exception ex)
        {
            AppendLog($"加载英雄 {champ.Alias} 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Decodes the model, the main texture and the bin text from one archive open. Any exception
    /// logs and skips all four UI updates. The voice mapping below still runs because it sits
    /// outside that try.
    /// </summary>
    private async Task LoadSkinPreviewAsync(ChampionCatalogItem champ, ChampionSkinNode skin)
    {
        await Task.Run(() =>
        {
            try
            {
                using var archive = ReadOnlyWadArchive.Open(champ.BaseWadPath);

                // 1. 解码模型
                DecodedModel? model = null;
                // Skins without a SimpleSkinPath yield a null model, and the summary then shows
                // "无".
                if (!string.IsNullOrEmpty(skin.SimpleSkinPath) && archive.TryGetBytesByPath(skin.SimpleSkinPath, out var sknBytes))
                {
                    model = ModelService.Decode(sknBytes, "skn");
                }

                // 2. 提取主贴图
                DecodedTexture? mainTex = null;
                // Takes the first texture whose path lacks "loadscreen", otherwise the first
                // texture. For paths [a_loadscreen.tex, a_base.tex] this picks a_base.tex, and
                // with no textures it is null.
                var preferredTex = skin.TexturePaths.FirstOrDefault(t => !t.Contains("loadscreen", StringComparison.OrdinalIgnoreCase))
                    ?? skin.TexturePaths.FirstOrDefault();
                if (!string.IsNullOrEmpty(preferredTex) && archive.TryGetBytesByPath(preferredTex, out var texBytes))
                {
                    mainTex = TextureService.Decode(texBytes, Path.GetExtension(preferredTex));
                }

                // 3. 提取 Bin 语义
                string binText = "";
                if (archive.TryGetBytesByPath(skin.BinPath, out var binBytes))
                {
                    var doc = PropertyBinDocument.Parse(binBytes);
                    // The limit passed to ToRitobinText is 1200 here, 2000 in the WAD entry
                    // preview and 6000 in the skin export.
                    binText = doc.ToRitobinText(_names, 1200);
                }

                // All catalog outputs and the model event are applied together on the UI thread,
                // where the bitmap is created and frozen.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CatalogSkinSummary = $"{champ.Alias} · {skin.Label} | 模型: {model?.Summary ?? "无"} | 贴图: {skin.TexturePaths.Count} 张 | 音频事件: {skin.EventCount}";
                    CatalogBinText = binText;
                    CatalogSkinTexture = mainTex != null ? CreateBitmap(mainTex) : null;
                    PreviewModelUpdated?.Invoke(model, mainTex);
                });
            }
            catch (Exception ex)
            {
                AppendLog($"预览皮肤失败: {ex.Message}");
            }
        });

        // Reads SelectedVoiceLocale when this line runs, not when the preview started.
        await LoadVoiceMappingAsync(champ, skin, SelectedVoiceLocale);
    }

    private async Task LoadVoiceMappingAsync(ChampionCatalogItem champ, ChampionSkinNode skin, string locale)
    {
        try
        {
            // IncludeSfxInVoice and the current _names are read when the pool task starts.
            var report = await Task.Run(() => ChampionCatalogService.MapChampionVoice(champ, skin, locale, _names, IncludeSfxInVoice));
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Rows are rebuilt as new objects, so batch ticks and transcripts on earlier rows
                // are dropped after every skin, locale or SFX change.
                _allVoiceLines.Clear();
                foreach (var line in report.Lines)
                {
                    _allVoiceLines.Add(new VoiceLineRowVm(line));
                }
                // The counts and the coverage percentage come from the mapping report, not from
                // the rows filtered here.
                VoiceMappingSummary = $"{champ.Alias} · {skin.Label} [{locale}] — 共 {report.TotalWems} 条音频，HIRC+BIN 精准映射 {report.MappedWems} 条 ({report.CoveragePercent:F1}%)";
                ApplyVoiceFilter();
            });
        }
        catch (Exception ex)
        {
            // The failure also replaces the summary, while the earlier voice rows stay loaded.
            VoiceMappingSummary = "映射解析失败: " + ex.Message;
            AppendLog("语音映射失败: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportCurrentSkinBundleAsync()
    {
        // The selection is captured first, so changing champion or skin during the export does not
        // switch the target.
        if (SelectedChampion == null || SelectedSkin == null) return;
        var champ = SelectedChampion;
        var skin = SelectedSkin;

        await RunBusyAsync($"正在导出 {champ.Alias} {skin.Label} 资源...", async () =>
        {
            // The output folder is ExportOutputDir/Champions/<alias>/Skin_<index>, combined
            // through WadScanner.SafeCombineUnderRoot.
            var skinDir = WadScanner.SafeCombineUnderRoot(ExportOutputDir, Path.Combine("Champions", champ.Alias, $"Skin_{skin.SkinIndex}"));
            Directory.CreateDirectory(skinDir);

            await Task.Run(() =>
            {
                using var archive = ReadOnlyWadArchive.Open(champ.BaseWadPath);

                // 1. 导出贴图 (PNG)
                byte[]? mainTexturePng = null;
                // Textures come first because the GLB step below embeds mainTexturePng. Each
                // texture is written as a PNG named after its source file without the extension.
                foreach (var texPath in skin.TexturePaths)
                {
                    if (!archive.TryGetBytesByPath(texPath, out var texBytes)) continue;
                    var dec = TextureService.Decode(texBytes, Path.GetExtension(texPath));
                    var pngBytes = PngWriter.EncodeRgbaToPngBytes(dec.Width, dec.Height, dec.Rgba);
                    // Unlike the preview, this never falls back to a loadscreen texture, so the
                    // GLB gets no texture when every path contains "loadscreen".
                    if (mainTexturePng == null && !texPath.Contains("loadscreen", StringComparison.OrdinalIgnoreCase))
                        mainTexturePng = pngBytes;

                    var texOut = Path.Combine(skinDir, Path.GetFileNameWithoutExtension(texPath) + ".png");
                    File.WriteAllBytes(texOut, pngBytes);
                }

                // 2. 导出 GLB 模型
                if (!string.IsNullOrEmpty(skin.SimpleSkinPath) && archive.TryGetBytesByPath(skin.SimpleSkinPath, out var sknBytes))
                {
                    var model = ModelService.Decode(sknBytes, "skn");
                    var glbOut = Path.Combine(skinDir, $"{champ.Alias}_skin{skin.SkinIndex}.glb");
                    ModelService.ExportGlb(model, glbOut, mainTexturePng);

                    // 额外兼容 OBJ 导出
                    var objOut = Path.Combine(skinDir, $"{champ.Alias}_skin{skin.SkinIndex}.obj");
                    // The OBJ is written from the same decoded model next to the GLB, without the
                    // PNG texture argument.
                    ModelService.ExportObj(model, objOut);
                }

                // 3. 导出 Bin 语义
                if (archive.TryGetBytesByPath(skin.BinPath, out var binBytes))
                {
                    var doc = PropertyBinDocument.Parse(binBytes);
                    var asText = doc.ToRitobinText(_names, 6000);
                    // The bin text is saved with a .py extension and a limit of 6000.
                    File.WriteAllText(Path.Combine(skinDir, $"skin{skin.SkinIndex}.py"), asText);
                }
            });

            AppendLog($"导出皮肤包完成: {skinDir}");
            _shell.ShowToast("皮肤资源导出成功", skinDir);
        });
    }

    [RelayCommand]
    private async Task PlayVoiceLineAsync(VoiceLineRowVm? row)
    {
        // The command parameter row wins, and the selected row is used only when none is passed.
        // With neither, nothing happens.
        row ??= SelectedVoiceLine;
        if (row == null) return;

        try
        {
            // vgmstream is located first and downloaded if missing. Download messages go to
            // BusyMessage even though playback does not set IsBusy.
            var vgm = AudioTranscoder.FindVgmstream(_shell.Settings);
            if (string.IsNullOrEmpty(vgm))
                vgm = await AudioTranscoder.EnsureVgmstreamAsync(_shell.Settings, new Progress<string>(x => BusyMessage = x));

            // The cache name is <champion>_<locale>_<wemId>.wav, the same one the transcription
            // batch writes. A line decoded by either path is reused here without decoding again.
            var wavCache = Path.Combine(_shell.Settings.CacheDirectory, "audio", $"{row.Model.Champion}_{row.Model.Locale}_{row.WemId}.wav");
            if (!File.Exists(wavCache))
            {
                await Task.Run(() =>
                {
                    using var archive = ReadOnlyWadArchive.Open(row.Model.SourceWadPath);
                    if (!archive.TryGetBytesByPath(row.Model.ContainerEntryPath, out var containerBytes))
                        throw new FileNotFoundException(row.Model.ContainerEntryPath);
                    var container = WwiseContainer.Parse(containerBytes);
                    // First throws InvalidOperationException when the container has no stream with
                    // this WemId. The catch below turns that into a toast.
                    var streamEntry = container.Streams.First(s => s.WemId == row.WemId);
                    var wemBytes = container.ExtractStreamBytes(streamEntry);

                    AudioTranscoder.DecodeWemToWav(vgm, wemBytes, wavCache);
                });
            }

            // The previous reader and player are released before the new file opens. The "已停止"
            // label StopAudio sets is then overwritten below.
            StopAudio();
            _audioReader = new AudioFileReader(wavCache);
            _waveOut = new WaveOut();
            _waveOut.Init(_audioReader);
            // PlaybackStopped is marshalled to the dispatcher because it updates a bound property.
            _waveOut.PlaybackStopped += (_, _) => Application.Current.Dispatcher.Invoke(() => NowPlayingLabel = "播放结束");
            _waveOut.Play();

            NowPlayingLabel = $"正在播放: {row.PrimaryEventName} ({row.WemId}.wem)";
        }
        catch (Exception ex)
        {
            _shell.ShowToast("音频播放失败", ex.Message);
        }
    }

    [RelayCommand]
    private void StopAudio()
    {
        // Exceptions from Stop are swallowed so both objects are still disposed. Nulling the
        // fields makes further calls harmless apart from resetting the label.
        try { _waveOut?.Stop(); } catch { }
        _waveOut?.Dispose(); _waveOut = null;
        _audioReader?.Dispose(); _audioReader = null;
        NowPlayingLabel = "已停止";
    }

    [RelayCommand]
    private async Task TranscribeSelectedVoiceAsync()
    {
        // Ticked rows in the current filtered view come first. When none are ticked, the single
        // selected row is used, and ticked rows hidden by the filter are ignored.
        var targets = FilteredVoiceLines.Where(v => v.IsSelectedForBatch).ToList();
        if (targets.Count == 0 && SelectedVoiceLine != null) targets.Add(SelectedVoiceLine);
        if (targets.Count == 0)
        {
            _shell.ShowToast("未选择语音", "请先勾选或选中至少一条语音");
            return;
        }

        await RunTranscriptionBatchAsync(targets);
    }

    [RelayCommand]
    private async Task TranscribeAllFilteredAsync()
    {
        // Transcribes everything the current group and search filters show.
        var targets = FilteredVoiceLines.ToList();
        if (targets.Count == 0) return;
        await RunTranscriptionBatchAsync(targets);
    }

    private async Task RunTranscriptionBatchAsync(IReadOnlyList<VoiceLineRowVm> targets)
    {
        // The model and device are saved before RunBusyAsync, so they persist even if the batch is
        // refused because another operation is running.
        _shell.Settings.Current.WhisperModel = SelectedWhisperModel;
        _shell.Settings.Current.WhisperDevice = SelectedWhisperDevice;
        _shell.Settings.Save();

        await RunBusyAsync($"正在准备 faster-whisper ({SelectedWhisperModel}/{SelectedWhisperDevice})...", async () =>
        {
            // Unlike playback and export, this never downloads the tool. A missing vgmstream
            // aborts the whole batch through RunBusyAsync's error toast.
            var vgm = AudioTranscoder.FindVgmstream(_shell.Settings) ?? throw new FileNotFoundException("缺少 vgmstream-cli.exe，请先下载 vgmstream 组件。");
            var progress = new Progress<string>(msg =>
            {
                BusyMessage = msg;
                AppendLog(msg);
            });

            // Each row has its own try. A cancellation inside one row is caught as that row's
            // failure, and the ThrowIfCancellationRequested at the start of the next row then ends
            // the batch.
            foreach (var row in targets)
            {
                _opCts!.Token.ThrowIfCancellationRequested();
                row.TranscriptStatus = "转写中...";
                // This is the same cache file as playback uses, but here the WAV is decoded again
                // every time, even when it already exists.
                var wavCache = Path.Combine(_shell.Settings.CacheDirectory, "audio", $"{row.Model.Champion}_{row.Model.Locale}_{row.WemId}.wav");
                try
                {
                    await Task.Run(() =>
                    {
                        using var archive = ReadOnlyWadArchive.Open(row.Model.SourceWadPath);
                        archive.TryGetBytesByPath(row.Model.ContainerEntryPath, out var containerBytes);
                        var container = WwiseContainer.Parse(containerBytes);
                        var streamEntry = container.Streams.First(x => x.WemId == row.WemId);
                        var wemBytes = container.ExtractStreamBytes(streamEntry);
                        AudioTranscoder.DecodeWemToWav(vgm, wemBytes, wavCache, _opCts.Token);
                    }, _opCts.Token);

                    var res = await _whisper.TranscribeAsync(wavCache, model: SelectedWhisperModel, device: SelectedWhisperDevice, progress: progress, ct: _opCts.Token);
                    // An empty result becomes the "(无语音内容)" marker, which the voice export and the
                    // cloud sync treat as having no transcript.
                    row.Transcript = string.IsNullOrWhiteSpace(res.Text) ? "(无语音内容)" : res.Text;
                    row.DetectedLanguage = res.Language;
                    row.TranscriptStatus = $"完成 ({res.Duration:F1}s)";
                }
                catch (Exception ex)
                {
                    row.TranscriptStatus = "失败: " + ex.Message;
                    AppendLog($"转写失败 {row.Model.EventSummary}: {ex.Message}");
                }
            }
            _shell.ShowToast("转写处理完毕", $"成功转写 {targets.Count} 条语音");
        });
    }

    [RelayCommand]
    private async Task ExportVoiceLinesAsync()
    {
        // Ticked rows in the filtered view are exported. If none are ticked, every filtered row is
        // exported.
        var targets = FilteredVoiceLines.Where(v => v.IsSelectedForBatch).ToList();
        if (targets.Count == 0) targets = FilteredVoiceLines.ToList();
        if (targets.Count == 0) return;

        await RunBusyAsync($"正在导出 {targets.Count} 条语音及字幕...", async () =>
        {
            var vgm = AudioTranscoder.FindVgmstream(_shell.Settings);
            // vgmstream is needed only when converting. For KeepWem, vgm may stay null or empty as
            // it is passed on.
            if (VoiceExportFormat != AudioOutputFormat.KeepWem && string.IsNullOrEmpty(vgm))
                vgm = await AudioTranscoder.EnsureVgmstreamAsync(_shell.Settings, new Progress<string>(x => BusyMessage = x), _opCts!.Token);

            // The champion and locale folders are taken from the first target row only.
            var outRoot = WadScanner.SafeCombineUnderRoot(ExportOutputDir, Path.Combine("Voices", targets[0].Model.Champion, targets[0].Model.Locale));
            Directory.CreateDirectory(outRoot);

            var manifest = new List<object>();
            var done = 0;

            await Task.Run(() =>
            {
                // Keyed by WAD path plus "|" plus container entry path, case-insensitive, so a
                // bank shared by many lines is opened and parsed once per export.
                var containerCache = new Dictionary<string, WwiseContainer>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in targets)
                {
                    _opCts!.Token.ThrowIfCancellationRequested();
                    // The count goes up before the work, so progress is 1-based. The third of
                    // eight rows shows [3/8] and 37.5%.
                    done++;
                    BusyMessage = $"[{done}/{targets.Count}] 导出 {row.Model.SemanticExportName}";
                    ProgressPercent = done * 100.0 / targets.Count;

                    var key = row.Model.SourceWadPath + "|" + row.Model.ContainerEntryPath;
                    if (!containerCache.TryGetValue(key, out var container))
                    {
                        using var wadArchive = ReadOnlyWadArchive.Open(row.Model.SourceWadPath);
                        wadArchive.TryGetBytesByPath(row.Model.ContainerEntryPath, out var containerBytes);
                        container = WwiseContainer.Parse(containerBytes);
                        containerCache[key] = container;
                    }

                    var streamEntry = container.Streams.First(s => s.WemId == row.WemId);
                    var wemBytes = container.ExtractStreamBytes(streamEntry);

                    // The base path is outRoot/<sanitized group>/<SemanticExportName> with no
                    // extension. ExportAudioStream chooses the extension and returns the final
                    // path.
                    var baseName = Path.Combine(Path.Combine(outRoot, WadScanner.SanitizeSegment(row.SemanticGroup)), row.Model.SemanticExportName);
                    var finalPath = AudioTranscoder.ExportAudioStream(vgm, wemBytes, baseName, VoiceExportFormat, _opCts.Token);

                    // 导出配套字幕文本
                    if (!string.IsNullOrWhiteSpace(row.Transcript) && row.Transcript != "(无语音内容)")
                    {
                        // The transcript is written as a .txt next to the audio file, sharing its
                        // base name.
                        File.WriteAllText(baseName + ".txt", row.Transcript + Environment.NewLine);
                    }

                    // OutputFile is relative to outRoot, so the manifest still matches its files
                    // after the folder is moved.
                    manifest.Add(new
                    {
                        row.WemId,
                        row.SemanticGroup,
                        EventNames = row.Model.EventNames,
                        OutputFile = Path.GetRelativePath(outRoot, finalPath),
                        Transcript = row.Transcript
                    });
                }

                var descPath = Path.Combine(outRoot, "voice_manifest.json");
                // The manifest is written only after every row succeeds. A cancellation or error
                // midway leaves the audio files without a manifest.
                File.WriteAllText(descPath, System.Text.Json.JsonSerializer.Serialize(manifest, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }, _opCts!.Token);

            AppendLog($"语音导出完成：{targets.Count} 条 -> {outRoot}");
            _shell.ShowToast("语音导出成功", outRoot);
        });
    }

    [RelayCommand]
    private async Task SyncTranscriptsToCloudAsync()
    {
        if (!_shell.AuthService.IsSignedIn)
        {
            _shell.ShowToast("需要登录 Brivafen", "请先点击右上角登录 Brivafen 账号以同步转写台词至云端。");
            return;
        }

        // Draws from every mapped line, not only the filtered view, and skips blank transcripts
        // and the no-speech marker.
        var items = _allVoiceLines.Where(x => !string.IsNullOrWhiteSpace(x.Transcript) && x.Transcript != "(无语音内容)").ToList();
        if (items.Count == 0)
        {
            _shell.ShowToast("无转写内容", "请先使用 faster-whisper 转写至少一条语音。");
            return;
        }

        await RunBusyAsync($"正在上传 {items.Count} 条转写台词至服务器...", async () =>
        {
            int ok = 0;
            foreach (var item in items)
            {
                var rec = new RemoteTranscriptRecord
                {
                    Id = $"{item.Model.Champion}_{item.Model.Locale}_{item.WemId}",
                    Champion = item.Model.Champion,
                    Skin = item.Model.Skin,
                    Locale = item.Model.Locale,
                    EventName = item.PrimaryEventName,
                    WemId = item.WemId.ToString(),
                    Text = item.Transcript,
                    Language = item.DetectedLanguage,
                    Model = SelectedWhisperModel,
                    Shared = true
                };
                // A false return only lowers the success count. The loop carries on, and only
                // exceptions abort the batch.
                if (await _shell.ApiClient.PutTranscriptAsync(rec, _opCts!.Token)) ok++;
            }
            _shell.ShowToast("云端同步完成", $"成功同步 {ok}/{items.Count} 条台词");
        });
    }

    [RelayCommand]
    private async Task PullCloudTranscriptsAsync()
    {
        if (SelectedChampion == null) return;
        // This runs outside RunBusyAsync, so it takes no cancellation token and is not blocked by
        // a busy operation.
        var remote = await _shell.ApiClient.SearchPublicTranscriptsAsync(SelectedChampion.Alias, SelectedVoiceLocale);
        if (remote.Count == 0)
        {
            _shell.ShowToast("云端暂无匹配台词", $"{SelectedChampion.Alias} [{SelectedVoiceLocale}]");
            return;
        }

        // Keys are WemId strings compared case-insensitively. ToDictionary throws if the server
        // returns two records with the same WemId.
        var map = remote.ToDictionary(i => i.WemId, i => i.Text, StringComparer.OrdinalIgnoreCase);
        int count = 0;
        // Matches every mapped line, including ones hidden by the filter, and overwrites any
        // existing transcript.
        foreach (var v in _allVoiceLines)
        {
            if (map.TryGetValue(v.WemId.ToString(), out var txt))
            {
                v.Transcript = txt;
                v.TranscriptStatus = "云端匹配";
                count++;
            }
        }
        _shell.ShowToast("云端台词匹配完成", $"已回填 {count} 条台词");
    }

    private async Task LoadWadEntriesAsync(WadNodeRow wadRow)
    {
        try
        {
            var items = await Task.Run(() =>
            {
                using var archive = ReadOnlyWadArchive.Open(wadRow.Summary.FullPath);
                // Entries are sorted by resolved path, or by hex hash when unnamed.
                // ApplyWadEntryFilter computes the same label for display and search.
                return archive.ReadEntries(_names).OrderBy(e => e.Path ?? PathHashing.ToHex(e.Hash), StringComparer.OrdinalIgnoreCase).ToList();
            });

            _currentWadAllEntries.Clear();
            // The backing list is replaced before filtering, so the entry search and extension
            // filter carry over to the newly selected WAD.
            _currentWadAllEntries.AddRange(items);
            ApplyWadEntryFilter();
        }
        catch (Exception ex)
        {
            AppendLog($"读取 WAD 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the entry's bytes and picks a renderer by extension: image, model, bin text, Wwise
    /// stream list, plain text or hex dump. Any failure falls back to the text view with the
    /// message.
    /// </summary>
    private async Task PreviewWadEntryAsync(WadSummaryItem wadSum, WadEntryItem entry)
    {
        try
        {
            var bytes = await Task.Run(() =>
            {
                using var archive = ReadOnlyWadArchive.Open(wadSum.FullPath);
                return archive.ReadBytes(entry.Hash);
            });

            var ext = entry.Extension;
            // The size shown is the length of the bytes read, not the stored UncompressedSize used
            // in the entry list.
            WadPreviewMeta = $"{entry.DisplayName} · {WadSummaryItem.FormatBytes(bytes.LongLength)} · {entry.StorageType}";

            if (ext is "tex" or "dds" or "tga")
            {
                var dec = await Task.Run(() => TextureService.Decode(bytes, ext));
                WadPreviewImage = CreateBitmap(dec);
                WadPreviewMeta += " · " + dec.Summary;
                ShowWadImagePreview = true; ShowWadModelPreview = false; ShowWadTextPreview = false;
            }
            else if (ext is "png" or "jpg" or "jpeg")
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                using var ms = new MemoryStream(bytes);
                bitmap.BeginInit();
                // OnLoad decodes during EndInit. Together with Freeze, that keeps the bitmap
                // usable after the MemoryStream is disposed when this method ends.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
                WadPreviewImage = bitmap;
                ShowWadImagePreview = true; ShowWadModelPreview = false; ShowWadTextPreview = false;
            }
            else if (ext is "skn" or "scb" or "sco")
            {
                var model = await Task.Run(() => ModelService.Decode(bytes, ext));
                // The model goes out with no texture. The view shows it in the WAD viewport only
                // while tab 2 is active.
                PreviewModelUpdated?.Invoke(model, null);
                ShowWadImagePreview = false; ShowWadModelPreview = true; ShowWadTextPreview = false;
            }
            else if (ext == "bin")
            {
                WadPreviewText = await Task.Run(() => PropertyBinDocument.Parse(bytes).ToRitobinText(_names, 2000));
                ShowWadImagePreview = false; ShowWadModelPreview = false; ShowWadTextPreview = true;
            }
            else if (ext is "bnk" or "wpk")
            {
                var container = WwiseContainer.Parse(bytes);
                // The listing stops at 300 streams, while the header still reports the full stream
                // count.
                var lines = container.Streams.Take(300).Select(s => $"[{s.Index:D3}] {s.FileName,-20} {s.CodecName,-14} {WadSummaryItem.FormatBytes(s.Length)}");
                WadPreviewText = $"容器格式: {container.ContainerFormat.ToUpperInvariant()} · 共 {container.Streams.Count} 条流\n\n" + string.Join("\n", lines);
                ShowWadImagePreview = false; ShowWadModelPreview = false; ShowWadTextPreview = true;
            }
            else
            {
                // Text is decoded as UTF-8 up to the first 128 KiB. Anything judged binary shows
                // as a hex dump of its first 4096 bytes.
                WadPreviewText = LooksLikeText(bytes) ? Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 128 * 1024)) : FormatHexDump(bytes, 4096);
                ShowWadImagePreview = false; ShowWadModelPreview = false; ShowWadTextPreview = true;
            }
        }
        catch (Exception ex)
        {
            WadPreviewText = "预览失败: " + ex.Message;
            ShowWadImagePreview = false; ShowWadModelPreview = false; ShowWadTextPreview = true;
        }
    }

    [RelayCommand]
    private async Task ExtractFilteredWadEntriesAsync()
    {
        // Extracts exactly what the filtered list shows, and ApplyWadEntryFilter caps that at 2000
        // rows.
        if (SelectedWad == null || FilteredWadEntries.Count == 0) return;

        var wadSummary = SelectedWad.Summary;
        var items = FilteredWadEntries.Select(x => x.Entry).ToList();

        await RunBusyAsync($"正在提取 {items.Count} 个条目...", async () =>
        {
            // The output folder is ExportOutputDir/<WAD file name without extension>. The
            // arguments follow the ExtractionJobOptions parameter order.
            var opts = new ExtractionJobOptions(
                Path.Combine(ExportOutputDir, Path.GetFileNameWithoutExtension(wadSummary.FileName)),
                ExportConvertTextures,
                VoiceExportFormat,
                ExportConvertBin,
                ExportModelsGlb,
                ExportOverwrite);

            var progress = new Progress<(int Done, int Total, string Current)>(p =>
            {
                BusyMessage = $"[{p.Done}/{p.Total}] {p.Current}";
                // Math.Max keeps the division valid when the total is zero, and the percentage
                // then stays 0.
                ProgressPercent = p.Done * 100.0 / Math.Max(1, p.Total);
            });

            var result = await Task.Run(() =>
            {
                using var archive = ReadOnlyWadArchive.Open(wadSummary.FullPath);
                return ExtractionEngine.ExtractWadEntries(archive, items, _names, opts, progress, _opCts!.Token);
            }, _opCts!.Token);

            AppendLog($"提取完成：成功 {result.WrittenFiles}，跳过 {result.SkippedEntries}，失败 {result.FailedEntries}");
            _shell.ShowToast("WAD 提取完成", $"已写入 {result.WrittenFiles} 个文件至 {opts.OutputDirectory}");
        });
    }

    [RelayCommand]
    private async Task SaveCloudPresetAsync()
    {
        if (!_shell.AuthService.IsSignedIn)
        {
            _shell.ShowToast("需要登录 Brivafen", "请先登录 Brivafen 账号再保存云端预设");
            return;
        }

        // The key comes from the UTC time to the second, so two saves within the same second use
        // the same key.
        var ok = await _shell.ApiClient.PutPresetAsync("preset_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), PresetName, new { ExportConvertTextures, ExportConvertBin, ExportModelsGlb, VoiceExportFormat = VoiceExportFormat.ToString(), SelectedWhisperModel });
        _shell.ShowToast(ok ? "云端预设已保存" : "保存失败", PresetName);
        // The preset list is reloaded only after a successful save.
        if (ok) await LoadCloudPresetsAsync();
    }

    [RelayCommand]
    private async Task LoadCloudPresetsAsync()
    {
        var items = await _shell.ApiClient.ListPresetsAsync();
        Application.Current.Dispatcher.Invoke(() =>
        {
            CloudPresets.Clear();
            foreach (var i in items) CloudPresets.Add(i);
        });
    }

    [RelayCommand]
    private void CancelOperation()
    {
        // Has an effect only while RunBusyAsync holds a source. Fire-and-forget loads and cloud
        // pulls take no token.
        _opCts?.Cancel();
    }

    partial void OnChampionSearchChanged(string value) => ApplyChampionFilter();

    partial void OnSelectedChampionChanged(ChampionCatalogItem? value)
    {
        if (value == null) return;
        // The task is discarded. LoadChampionDetailsAsync catches and logs its own errors.
        _ = LoadChampionDetailsAsync(value);
    }

    partial void OnSelectedSkinChanged(ChampionSkinNode? value)
    {
        if (value == null || SelectedChampion == null) return;
        // Fires again when LoadChampionDetailsAsync picks the first skin, so a champion change
        // reaches the preview without a separate call.
        _ = LoadSkinPreviewAsync(SelectedChampion, value);
    }

    partial void OnSelectedVoiceLocaleChanged(string value)
    {
        if (SelectedChampion != null && SelectedSkin != null)
            _ = LoadVoiceMappingAsync(SelectedChampion, SelectedSkin, value);
    }

    partial void OnSelectedSemanticGroupChanged(string value) => ApplyVoiceFilter();
    partial void OnVoiceSearchTextChanged(string value) => ApplyVoiceFilter();
    /// <summary>
    /// Voice lines are remapped because the SFX flag is applied inside MapChampionVoice, not by the
    /// local filter.
    /// </summary>
    partial void OnIncludeSfxInVoiceChanged(bool value)
    {
        if (SelectedChampion != null && SelectedSkin != null)
            _ = LoadVoiceMappingAsync(SelectedChampion, SelectedSkin, SelectedVoiceLocale);
    }

    partial void OnWadSearchTextChanged(string value) => RefreshWadFilterView();
    partial void OnSelectedWadChanged(WadNodeRow? value)
    {
        if (value == null) return;
        // There is no guard against overlap. Quickly selecting several WADs starts several loads,
        // and whichever finishes last fills the entry list.
        _ = LoadWadEntriesAsync(value);
    }

    partial void OnEntrySearchTextChanged(string value) => ApplyWadEntryFilter();
    partial void OnEntryExtensionFilterChanged(string value) => ApplyWadEntryFilter();
    partial void OnSelectedWadEntryChanged(WadEntryRow? value)
    {
        if (value == null || SelectedWad == null) return;
        // Skipped when the entry list is cleared and the selection becomes null.
        _ = PreviewWadEntryAsync(SelectedWad.Summary, value.Entry);
    }

    private void ApplyChampionFilter()
    {
        var f = ChampionSearch.Trim();
        FilteredChampions.Clear();
        foreach (var c in Champions)
        {
            // An empty or whitespace search keeps every champion. Otherwise it matches
            // case-insensitive substrings of Alias.
            if (string.IsNullOrEmpty(f) || c.Alias.Contains(f, StringComparison.OrdinalIgnoreCase))
                FilteredChampions.Add(c);
        }
    }

    private void ApplyVoiceFilter()
    {
        var query = VoiceSearchText.Trim();
        var group = SelectedSemanticGroup;
        FilteredVoiceLines.Clear();
        foreach (var v in _allVoiceLines)
        {
            // Group "全部" passes every row. The search below then matches the event name, the WemId
            // digits or the transcript.
            if (group != "全部" && !string.Equals(v.SemanticGroup, group, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(query) &&
                !v.PrimaryEventName.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !v.WemId.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !v.Transcript.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;

            FilteredVoiceLines.Add(v);
        }
    }

    private void RefreshWadFilterView()
    {
        var query = WadSearchText.Trim();
        Wads.Clear();
        foreach (var w in _allWads)
        {
            // Matches the relative-path label only, so searching by size or entry count finds
            // nothing.
            if (string.IsNullOrEmpty(query) || w.DisplayLabel.Contains(query, StringComparison.OrdinalIgnoreCase))
                Wads.Add(w);
        }
    }

    private void ApplyWadEntryFilter()
    {
        var query = EntrySearchText.Trim();
        var ext = EntryExtensionFilter;
        FilteredWadEntries.Clear();
        int count = 0;
        foreach (var e in _currentWadAllEntries)
        {
            if (ext != "全部" && !string.Equals(e.Extension, ext, StringComparison.OrdinalIgnoreCase)) continue;
            // Unnamed entries show and match by their hex hash, so a partial hash can be searched.
            var pathLabel = e.Path ?? PathHashing.ToHex(e.Hash);
            if (!string.IsNullOrEmpty(query) && !pathLabel.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;

            FilteredWadEntries.Add(new WadEntryRow(e, pathLabel, string.IsNullOrEmpty(e.Extension) ? "-" : e.Extension, WadSummaryItem.FormatBytes(e.UncompressedSize), e.Category));
            // Stops after 2000 matching rows, which also caps what ExtractFilteredWadEntriesAsync
            // extracts.
            if (++count >= 2000) break;
        }
    }

    /// <summary>
    /// Runs one operation at a time. If one is already running, the call returns at once and the
    /// request is dropped, not queued. Cancellation only logs, other exceptions log and toast, and
    /// busy state is reset in every case.
    /// </summary>
    private async Task RunBusyAsync(string initialMessage, Func<Task> action)
    {
        if (IsBusy) return;
        // The previous source is disposed only here or in Dispose, after its operation has
        // finished.
        _opCts?.Dispose();
        _opCts = new CancellationTokenSource();

        IsBusy = true;
        BusyMessage = initialMessage;
        ProgressPercent = 0;
        _shell.NotifyStatus(initialMessage);

        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            AppendLog("操作已取消");
        }
        catch (Exception ex)
        {
            AppendLog("错误: " + ex.Message);
            _shell.ShowToast("操作未完成", ex.Message);
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
            ProgressPercent = 0;
            _shell.NotifyStatus("就绪");
        }
    }

    private void AppendLog(string msg)
    {
        // The timestamp is taken on the calling thread. BeginInvoke then posts the insert, so any
        // thread can log without blocking.
        var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The newest line goes to the top, and the oldest lines are trimmed from the end to
            // keep 300.
            ExportLogs.Insert(0, line);
            while (ExportLogs.Count > 300) ExportLogs.RemoveAt(ExportLogs.Count - 1);
        }));
    }

    /// <summary>
    /// 将解码后的 RGBA 贴图转换为冻结的 WPF BitmapSource。
    /// </summary>
    private static WpfBitmapSource CreateBitmap(DecodedTexture tex)
    {
        // 1. 交换红蓝通道 (RGBA -> BGRA) 以适应 WPF Bgra32 格式
        var bgra = new byte[tex.Rgba.Length];
        // Steps four bytes per pixel, so Rgba must hold whole RGBA pixels. The rows are then read
        // with the texture's own Stride.
        for (int i = 0; i < tex.Rgba.Length; i += 4)
        {
            bgra[i] = tex.Rgba[i + 2];     // Blue
            bgra[i + 1] = tex.Rgba[i + 1]; // Green
            bgra[i + 2] = tex.Rgba[i];     // Red
            bgra[i + 3] = tex.Rgba[i + 3]; // Alpha
        }

        // 2. 按贴图的 Stride 与 Bgra32 像素格式构造 BitmapSource
        var bitmap = WpfBitmapSource.Create(
            tex.Width, tex.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null,
            bgra, tex.Stride);

        // Freezing makes the bitmap usable from threads other than the one that built it.
        bitmap.Freeze();
        return bitmap;
    }

    private static bool LooksLikeText(byte[] bytes)
    {
        // Only the first 1024 bytes are examined. Empty data counts as text.
        var limit = Math.Min(bytes.Length, 1024);
        if (limit == 0) return true;
        var controlCount = 0;
        for (var i = 0; i < limit; i++)
        {
            var b = bytes[i];
            if (b == 0) return false;
            // Bytes 9 to 13 (tab, line feed, vertical tab, form feed and carriage return) are
            // allowed. Other bytes below 32 count as control bytes, and a NUL byte rejects the
            // data at once.
            if (b < 9 || (b > 13 && b < 32)) controlCount++;
        }
        // Text needs under 5% control bytes. With a full 1024-byte sample, limit / 20 is 51, so up
        // to 50 are tolerated. Below 20 bytes the threshold is 1, so a single control byte makes
        // the data binary.
        return controlCount < Math.Max(1, limit / 20);
    }

    /// <summary>
    /// Builds 16-byte rows: an 8-digit hex offset, hex columns padded with spaces in the last row
    /// so the ASCII column lines up, then printable bytes 32 to 126 with dots for the rest. Twenty
    /// bytes give two rows, the second with 4 values and 12 blank columns.
    /// </summary>
    private static string FormatHexDump(byte[] bytes, int maxBytes)
    {
        var limit = Math.Min(bytes.Length, maxBytes);
        var sb = new StringBuilder();
        for (var offset = 0; offset < limit; offset += 16)
        {
            sb.Append($"{offset:X8}  ");
            for (var col = 0; col < 16; col++)
            {
                if (offset + col < limit) sb.Append($"{bytes[offset + col]:X2} ");
                else sb.Append("   ");
            }
            sb.Append(" ");
            for (var col = 0; col < 16 && offset + col < limit; col++)
            {
                var b = bytes[offset + col];
                sb.Append(b >= 32 && b < 127 ? (char)b : '.');
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public void Dispose()
    {
        StopAudio();
        _opCts?.Cancel();
        _opCts?.Dispose();
        // Blocks on the service's asynchronous dispose, because IDisposable.Dispose cannot be
        // awaited.
        _whisper.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
