using System.IO.Compression;
using RuneterraVault.Core.LoL;
using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.Tests;

public class AudioTests
{
    private static readonly string StubVgmstream = Path.Combine(VaultServerHost.RepoRoot, "stubs", "vgmstream", "vgmstream-cli");
    /// <summary>
    /// Zero, both 16-bit extremes and a negative value make the round-trip comparison catch any
    /// sign, clipping or byte-order change in the decoded samples.
    /// </summary>
    private static readonly short[] Samples = [0, 1200, -1200, short.MaxValue, short.MinValue, 7];

    private static (WwiseContainer Container, byte[] Pcm, byte[] Vorbis) Package()
    {
        var container = WwiseContainer.Parse(WwiseBuilder.Wpk((111, WwiseBuilder.Wem(Samples)), (222, WwiseBuilder.Wem(Samples, formatTag: 0xFFFF))));
        // The tuple takes Streams[0] and Streams[1] to be 111 and 222, the order in which they
        // were packed.
        return (container, container.ExtractStreamBytes(container.Streams[0]), container.ExtractStreamBytes(container.Streams[1]));
    }

    private static AppSettingsStore Settings(TempDir dir)
    {
        // Each call makes a fresh store under the test's own folder, so tests never share
        // settings.
        var settings = new AppSettingsStore(dir["settings"]);
        settings.Current.VgmstreamPath = StubVgmstream;
        return settings;
    }

    [Fact]
    public void DecodingAPcmWemKeepsItsSamples()
    {
        using var dir = new TempDir();
        var vgm = AudioTranscoder.FindVgmstream(Settings(dir));
        Assert.Equal(StubVgmstream, vgm);

        AudioTranscoder.DecodeWemToWav(vgm!, Package().Pcm, dir["cache/audio/Ahri_zh_CN_111.wav"]);

        var wav = File.ReadAllBytes(dir["cache/audio/Ahri_zh_CN_111.wav"]);
        Assert.Equal(Bytes.Ascii("RIFF"), wav[..4]);
        // In a 44-byte WAV header, bytes 20, 22, 24 and 34 hold format tag, channel count, sample
        // rate and bits per sample; the expected values are PCM, mono, the builder's default 24000
        // Hz and 16 bits.
        Assert.Equal((1, 1, 24000, 16), (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24), BitConverter.ToInt16(wav, 34)));
        Assert.Equal(Bytes.Ascii("data"), wav[36..40]);
        // Sample data starts right after the 44-byte header, and each 2-byte pair is read back as
        // one short.
        Assert.Equal(Samples, wav[44..].Chunk(2).Select(b => BitConverter.ToInt16(b)));
    }

    [Fact]
    public void ExportWritesWemWavAndMp3()
    {
        using var dir = new TempDir();
        var vgm = AudioTranscoder.FindVgmstream(Settings(dir));
        var (_, pcm, _) = Package();
        string basePath = dir["Voices/Ahri/zh_CN/Joke/Play_vo_Ahri_Joke__111"];

        // KeepWem receives a null vgmstream path, so it copies the stream bytes unchanged and
        // never calls the tool.
        Assert.Equal(basePath + ".wem", AudioTranscoder.ExportAudioStream(null, pcm, basePath, AudioOutputFormat.KeepWem));
        Assert.Equal(pcm, File.ReadAllBytes(basePath + ".wem"));
        Assert.Equal(basePath + ".wav", AudioTranscoder.ExportAudioStream(vgm, pcm, basePath, AudioOutputFormat.Wav));
        Assert.Equal(Bytes.Ascii("WAVE"), File.ReadAllBytes(basePath + ".wav")[8..12]);
        Assert.Equal(basePath + ".mp3", AudioTranscoder.ExportAudioStream(vgm, pcm, basePath, AudioOutputFormat.Mp3));
        var mp3 = File.ReadAllBytes(basePath + ".mp3");
        // An MP3 file may open with an ID3 tag or directly with a frame sync, which is 0xFF
        // followed by a byte whose top three bits are set.
        Assert.True(mp3.AsSpan(0, 3).SequenceEqual(Bytes.Ascii("ID3")) || (mp3[0] == 0xFF && (mp3[1] & 0xE0) == 0xE0));
        // Exactly three files shows that the three exports leave no temporary files beside their
        // outputs.
        Assert.Equal(3, Directory.GetFiles(Path.GetDirectoryName(basePath)!).Length);

        // Without a vgmstream path, any format that needs decoding throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => AudioTranscoder.ExportAudioStream(null, pcm, basePath, AudioOutputFormat.Wav));
    }

    [Fact]
    public void NonPcmCodecsFailWithTheToolsMessage()
    {
        using var dir = new TempDir();
        var vgm = AudioTranscoder.FindVgmstream(Settings(dir))!;
        var ex = Assert.Throws<InvalidOperationException>(() => AudioTranscoder.DecodeWemToWav(vgm, Package().Vorbis, dir["x.wav"]));
        Assert.Contains("unsupported codec 0xFFFF", ex.Message);
        // A failed decode must leave no partial WAV behind.
        Assert.False(File.Exists(dir["x.wav"]));
    }

    [Fact]
    public async Task MissingVgmstreamIsDownloadedAndUnpacked()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir["pack"]);
        Directory.CreateDirectory(dir["downloads"]);
        File.Copy(StubVgmstream, dir["pack/vgmstream-cli"]);
        // Zipping the pack folder puts vgmstream-cli at the archive root.
        ZipFile.CreateFromDirectory(dir["pack"], dir["downloads/vgmstream-cli.zip"]);
        using var server = new VaultServerHost("--DownloadsDirectory=" + dir["downloads"]);
        var settings = new AppSettingsStore(dir["settings"]);
        settings.Current.VgmstreamDownloadUrl = server.BaseUrl + "/downloads/vgmstream-cli.zip";
        // This store has no VgmstreamPath, so FindVgmstream gives null until the download has run.
        Assert.Null(AudioTranscoder.FindVgmstream(settings));

        var vgm = await AudioTranscoder.EnsureVgmstreamAsync(settings);

        Assert.Equal(Path.Combine(settings.ToolsDirectory, "vgmstream", "vgmstream-cli"), vgm);
        Assert.Equal(vgm, AudioTranscoder.FindVgmstream(settings));
        AudioTranscoder.DecodeWemToWav(vgm, Package().Pcm, dir["out.wav"]);
        Assert.True(File.Exists(dir["out.wav"]));
        // The downloaded archive must be removed once it has been unpacked into the tools folder.
        Assert.False(File.Exists(Path.Combine(settings.ToolsDirectory, "vgmstream", "vgmstream.zip")));
    }
}
