/*
 * Turns texture bytes into a tightly packed RGBA8 DecodedTexture. Decode picks the path from the
 * magic header or the extension: TEX is first rewritten to DDS with LeagueToolkit, DDS goes to
 * DecodeDds, and TGA goes straight to DecodeWithPfim. DecodeDds tries BCnEncoder's block decoder
 * and falls back to Pfim when the format is unsupported or the pixel count disagrees with the
 * header. The Pfim path swaps byte order and expands grayscale into RGBA.
 */
using System;
using System.IO;
using LeagueToolkit.IO.TEXFile;

namespace RuneterraVault.Core.LoL
{
    /// <summary>解码后的 RGBA8 贴图数据</summary>
    public sealed record DecodedTexture(int Width, int Height, byte[] Rgba, string PixelFormat)
    {
        /// <summary>一行的字节数 (RGBA8 无对齐填充)</summary>
        public int Stride => Width * 4;

        /// <summary>UI 显示用的尺寸/格式摘要</summary>
        public string Summary => $"{Width} × {Height} · {PixelFormat}";
    }

    /// <summary>
    /// 贴图服务 - TEX 转 DDS + 像素解码 (RGBA8)
    /// </summary>
    public static class TextureService
    {
        /// <summary>
        /// 将 LoL TEX 格式字节转换为 DDS 格式字节
        /// </summary>
        /// <param name="texBytes">TEX 格式字节数据</param>
        /// <returns>DDS 格式字节数据</returns>
        public static byte[] UnwrapTexToDds(byte[] texBytes)
        {
            // TEX is parsed from a read-only view of the input and rewritten as DDS into a new
            // buffer, whose contents are returned.
            using var ms = new MemoryStream(texBytes, false);
            var tex = new TEX(ms);
            using var output = new MemoryStream();
            tex.ToDds(output, true);
            return output.ToArray();
        }

        /// <summary>
        /// 从字节数据解码为贴图 (自动识别 TEX/DDS 魔数头, TGA 按扩展名)。
        /// </summary>
        /// <param name="extension">可省略, 此时按文件头检测</param>
        public static DecodedTexture Decode(byte[] bytes, string? extension = null)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            // The extension is normalized, so ".TGA" and "tga" both match. A TEX or DDS header is
            // recognised even under another extension, while TGA has no magic check and needs the
            // extension; anything else throws NotSupportedException.
            string ext = extension?.TrimStart('.').ToLowerInvariant() ?? "";
            if (StartsWith(bytes, "TEX\0"u8) || ext == "tex")
                return DecodeDds(UnwrapTexToDds(bytes));
            if (StartsWith(bytes, "DDS "u8) || ext == "dds")
                return DecodeDds(bytes);
            if (ext == "tga")
                return DecodeWithPfim(bytes);
            throw new NotSupportedException("不支持的贴图格式: " + ext);
        }

        /// <summary>
        /// DDS 解码 —— 优先走 BCnEncoder.Net 的 BcDecoder;
        /// 格式不支持或像素数与尺寸不符时退回 Pfim。
        /// </summary>
        public static DecodedTexture DecodeDds(byte[] ddsBytes)
        {
            using var ms = new MemoryStream(ddsBytes, writable: false);
            var dds = BCnEncoder.Shared.ImageFiles.DdsFile.Load(ms);

            // Width and height come from the DDS header and set the expected pixel count below.
            int width = (int)dds.header.dwWidth;
            int height = (int)dds.header.dwHeight;
            if (width <= 0 || height <= 0)
                throw new InvalidDataException("DDS 贴图尺寸无效");

            var decoder = new BCnEncoder.Decoder.BcDecoder();
            if (decoder.IsSupportedFormat(dds))
            {
                var pixels = decoder.Decode(dds);
                // Block decoding must yield exactly one pixel per header texel, e.g. 256 × 128
                // must give 32768; any other count goes to Pfim.
                if (pixels.Length == width * height)
                {
                    // Each decoded pixel's r, g, b and a fields are copied in that order, four
                    // bytes per pixel.
                    byte[] rgba = new byte[pixels.Length * 4];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        rgba[i * 4] = pixels[i].r;
                        rgba[i * 4 + 1] = pixels[i].g;
                        rgba[i * 4 + 2] = pixels[i].b;
                        rgba[i * 4 + 3] = pixels[i].a;
                    }
                    return new DecodedTexture(width, height, rgba, decoder.GetFormat(dds).ToString());
                }
            }
            return DecodeWithPfim(ddsBytes);
        }

        /// <summary>兜底解码: Pfim (BGRA→RGBA 等常见像素格式)</summary>
        private static DecodedTexture DecodeWithPfim(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes, writable: false);
            // Pfim's buffer size follows the input length, clamped between 32 KiB and 8 MiB; e.g.
            // a 10000-byte TGA uses 32768 and a 20 MiB file uses 8 MiB.
            using var image = Pfim.Pfim.FromStream(ms, new Pfim.PfimConfig(Math.Clamp(bytes.Length, 32768, 8 * 1024 * 1024)));

            int width = image.Width, height = image.Height;
            byte[] rgba = new byte[width * height * 4];
            byte[] data = image.Data;
            // Source rows step by Pfim's Stride, which can include padding, while destination rows
            // are exactly width × 4 bytes.
            int srcStride = image.Stride;

            switch (image.Format)
            {
                // Source bytes come as B, G, R; e.g. bytes 10, 20, 30 become RGBA 30, 20, 10, 255.
                case Pfim.ImageFormat.Rgb24: // BGR
                    for (int y = 0; y < height; y++)
                    {
                        int s = y * srcStride, d = y * width * 4;
                        for (int x = 0; x < width; x++)
                        {
                            rgba[d] = data[s + 2];
                            rgba[d + 1] = data[s + 1];
                            rgba[d + 2] = data[s];
                            rgba[d + 3] = 255;
                            s += 3; d += 4;
                        }
                    }
                    return new DecodedTexture(width, height, rgba, "RGB24");
                // Same swap of the first and third bytes, keeping the source alpha.
                case Pfim.ImageFormat.Rgba32: // BGRA
                    for (int y = 0; y < height; y++)
                    {
                        int s = y * srcStride, d = y * width * 4;
                        for (int x = 0; x < width; x++)
                        {
                            rgba[d] = data[s + 2];
                            rgba[d + 1] = data[s + 1];
                            rgba[d + 2] = data[s];
                            rgba[d + 3] = data[s + 3];
                            s += 4; d += 4;
                        }
                    }
                    return new DecodedTexture(width, height, rgba, "RGBA32");
                // One byte per pixel is copied into R, G and B, with alpha opaque.
                case Pfim.ImageFormat.Rgb8: // 灰度 (转为 R=G=B)
                    for (int y = 0; y < height; y++)
                    {
                        int s = y * srcStride, d = y * width * 4;
                        for (int x = 0; x < width; x++)
                        {
                            rgba[d] = rgba[d + 1] = rgba[d + 2] = data[s];
                            rgba[d + 3] = 255;
                            s++; d += 4;
                        }
                    }
                    return new DecodedTexture(width, height, rgba, "L8");
                default:
                    throw new NotSupportedException($"暂不支持的像素格式: {image.Format}");
            }
        }

        /// <summary>
        /// Arrays shorter than the magic return false instead of throwing.
        /// </summary>
        private static bool StartsWith(byte[] data, ReadOnlySpan<byte> magic) =>
            data.Length >= magic.Length && data.AsSpan(0, magic.Length).SequenceEqual(magic);
    }
}
