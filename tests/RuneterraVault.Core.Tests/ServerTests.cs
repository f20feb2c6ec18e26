/*
 * These tests start a VaultServer process through VaultServerHost and drive VaultApiClient,
 * HashTableService and HolosAuthService over loopback HTTP. They cover version checks and download
 * links, hash table sync that skips tables already current, and sign-in through a script placed on
 * PATH as the browser. They also cover preset and transcript storage, and refusal of writes after
 * sign-out or with a token the server did not issue. Each client is built by Settings, which
 * points a store in dir["settings"] at one server.
 */
using RuneterraVault.Core.LoL;
using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.Tests;

public class ServerTests
{
    /// <summary>
    /// The base URL is set on Current only, and nothing here saves it.
    /// </summary>
    private static AppSettingsStore Settings(TempDir dir, string baseUrl)
    {
        var settings = new AppSettingsStore(dir["settings"]);
        settings.Current.ServerBaseUrl = baseUrl;
        return settings;
    }

    [Fact]
    public async Task VersionCheckSeesNewerOlderAndUnreachableServers()
    {
        using var dir = new TempDir();
        dir.Write("downloads/setup.zip", [5, 6, 7]);
        // Each argument is a configuration override for the server. Windows is left empty so the
        // download link below falls back to Portable, a relative path served from the
        // DownloadsDirectory.
        using var newer = new VaultServerHost("--Version:Version=1.2.0", "--Version:Notes=修复", "--Version:Maintenance=今晚维护",
            "--Version:Windows=", "--Version:Portable=/downloads/setup.zip", "--DownloadsDirectory=" + dir["downloads"]);
        using var api = new VaultApiClient(Settings(dir, newer.BaseUrl));

        var info = await api.CheckVersionAsync();
        Assert.NotNull(info);
        Assert.Equal(("1.2.0", "修复", "今晚维护"), (info.Version, info.Notes, info.Maintenance));
        Assert.True(VaultApiClient.IsNewerVersion(info.Version, "1.0.0"));
        // ResolveUrl prefixes a relative path with the base URL and returns an absolute URL
        // unchanged.
        string download = api.ResolveUrl(string.IsNullOrWhiteSpace(info.Windows) ? info.Portable : info.Windows);
        Assert.Equal(newer.BaseUrl + "/downloads/setup.zip", download);
        using var http = new HttpClient();
        Assert.Equal(new byte[] { 5, 6, 7 }, await http.GetByteArrayAsync(download));
        Assert.Contains("RuneterraVault", await http.GetStringAsync(newer.BaseUrl + "/portal"));
        Assert.Equal("https://example.org/x.zip", api.ResolveUrl("https://example.org/x.zip"));

        // A server that reports 1.0.0 against a current version of 1.0.0 is not newer.
        using var same = new VaultServerHost("--Version:Version=1.0.0");
        using var sameApi = new VaultApiClient(Settings(dir, same.BaseUrl));
        Assert.False(VaultApiClient.IsNewerVersion((await sameApi.CheckVersionAsync())!.Version, "1.0.0"));

        // FreePort gives a port that nothing listens on. There, CheckVersionAsync returns null and
        // GetHashManifestAsync returns an empty result instead of throwing.
        using var offline = new VaultApiClient(Settings(dir, "http://127.0.0.1:" + VaultServerHost.FreePort()));
        Assert.Null(await offline.CheckVersionAsync());
        Assert.Empty(await offline.GetHashManifestAsync());
    }

    /// <summary>
    /// Versions compare part by part as numbers, so 1.10.0 beats 1.9.0 and v2.0 beats 1.9.9 despite
    /// having fewer parts. A leading v is accepted. A null or non-numeric candidate is never newer.
    /// </summary>
    [Theory]
    [InlineData("1.0.1", "1.0.0", true)]
    [InlineData("v2.0", "1.9.9", true)]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("0.9", "1.0.0", false)]
    [InlineData(null, "1.0.0", false)]
    [InlineData("latest", "1.0.0", false)]
    public void IsNewerVersionComparesNumerically(string? candidate, string current, bool expected)
    {
        Assert.Equal(expected, VaultApiClient.IsNewerVersion(candidate, current));
    }

    [Fact]
    public async Task HashSyncDownloadsTablesThenSkipsThoseUpToDate()
    {
        using var dir = new TempDir();
        string path = "data/characters/annie/annie.bin";
        // dir.Write creates the file, with its folders, and returns its path, which WriteAllText
        // then fills.
        File.WriteAllText(dir.Write("hashes/hashes.game.txt.0", []), $"{PathHashing.ToHex(PathHashing.HashWadPath(path))} {path}\n");
        File.WriteAllText(dir.Write("hashes/hashes.binfields.txt", []), "0000beef mSkinName\n");
        // The server serves tables from dir["hashes"], while the client keeps its copies in
        // settings.HashDirectory.
        using var server = new VaultServerHost("--HashDirectory=" + dir["hashes"]);
        var settings = Settings(dir, server.BaseUrl);
        using var api = new VaultApiClient(settings);
        var service = new HashTableService(settings, api);

        var first = new List<string>();
        var table = await service.SyncFromServerOrGitHubAsync(new SyncProgress(first));
        Assert.Equal(path, table.GetWadPath(PathHashing.HashWadPath(path)));
        Assert.Equal("mSkinName", table.GetBinField(0xbeef));
        Assert.Contains("[1/2] 正在同步 hashes.binfields.txt...", first);
        // After the sync, the client also holds the binary index file rv-names.idx.
        Assert.True(File.Exists(Path.Combine(settings.HashDirectory, "rv-names.idx")));

        var second = new List<string>();
        await service.SyncFromServerOrGitHubAsync(new SyncProgress(second));
        Assert.Contains("[1/2] 已是最新: hashes.binfields.txt", second);
        Assert.Contains("[2/2] 已是最新: hashes.game.txt.0", second);
        // On the second run both tables are reported current, and the download message from the
        // first run never appears.
        Assert.DoesNotContain(second, m => m.Contains("正在同步"));
    }

    [Fact]
    public async Task SignInSyncsPresetsAndTranscriptsThenSignOutRefusesWrites()
    {
        using var dir = new TempDir();
        using var server = new VaultServerHost();
        var settings = Settings(dir, server.BaseUrl);
        using var api = new VaultApiClient(settings);
        var auth = new HolosAuthService(settings, api);

        // The browser: an xdg-open that opens the verification page as user "tester".
        File.WriteAllText(dir.Write("bin/xdg-open", []),
            "#!/bin/sh\nexec python3 -c \"import sys, urllib.request; urllib.request.urlopen(sys.argv[1] + '&user=tester&displayName=Tester%20One').read()\" \"$1\"\n");
        File.SetUnixFileMode(dir["bin/xdg-open"], UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending the folder means a lookup of xdg-open on PATH finds this script first.
        Environment.SetEnvironmentVariable("PATH", dir["bin"] + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Assert.False(auth.IsSignedIn);
        // Before sign-in, a write returns false instead of throwing.
        Assert.False(await api.PutPresetAsync("p0", "anonymous", new { }));
        var profile = await auth.SignInAsync();
        Assert.Equal(new HolosProfile("tester", "Tester One"), profile);
        Assert.True(auth.IsSignedIn);
        // A fresh store read from the same folder shows that sign-in saved the username, display
        // name and token.
        var saved = new AppSettingsStore(dir["settings"]).Current;
        Assert.Equal(("tester", "Tester One"), (saved.HolosUsername, saved.HolosDisplayName));
        Assert.NotEmpty(saved.HolosAccessToken);

        Assert.True(await api.PutPresetAsync("preset_1", "英雄全量提取", new { ExportConvertTextures = true, VoiceExportFormat = "Wav" }));
        var preset = Assert.Single(await api.ListPresetsAsync());
        Assert.Equal(("preset_1", "英雄全量提取"), (preset.Id, preset.Name));
        // The payload was written with PascalCase properties and comes back under camelCase names.
        Assert.Equal("Wav", preset.Payload.GetProperty("voiceExportFormat").GetString());

        var line = new RemoteTranscriptRecord { Id = "Ahri_zh_CN_111", Champion = "Ahri", Locale = "zh_CN", WemId = "111", Text = "你好", Shared = true };
        Assert.True(await api.PutTranscriptAsync(line));
        Assert.True(await api.PutTranscriptAsync(line with { Id = "Ahri_zh_CN_222", WemId = "222", Shared = false }));
        Assert.True(await api.PutTranscriptAsync(line with { Id = "Ahri_en_US_111", Locale = "en_US" }));
        // The lowercase name still matches Ahri. The locale filter drops the en_US line and the
        // unshared zh_CN line is excluded, which leaves only wem 111.
        var found = Assert.Single(await api.SearchPublicTranscriptsAsync("ahri", "zh_CN"));
        Assert.Equal(("111", "你好"), (found.WemId, found.Text));

        auth.SignOut();
        Assert.False(auth.IsSignedIn);
        // SignOut clears the saved token to an empty string.
        Assert.Equal("", new AppSettingsStore(dir["settings"]).Current.HolosAccessToken);
        Assert.False(await api.PutPresetAsync("preset_2", "x", new { }));
        Assert.False(await api.PutTranscriptAsync(line));
        Assert.Empty(await api.ListPresetsAsync());
        // A token the server never issued is refused just as a missing one is.
        settings.Current.HolosAccessToken = "forged";
        Assert.False(await api.PutPresetAsync("preset_2", "x", new { }));
    }
}
