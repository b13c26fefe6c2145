using System;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;

/// <summary>
/// Identifies an image's real format from its leading bytes (magic number) and, for the
/// formats where it is cheap, parses its dimensions from the header.
///
/// Why: the extension a shopper uploads cannot be trusted (a file named photo.png may in
/// fact be a JPEG, an SVG, or an executable), so the format and dimensions come from the
/// container itself rather than anything the client claims.
/// </summary>
public static class ImageFormatDetector
{
    public static DetectedFormat Detect(byte[] data)
    {
        var result = new DetectedFormat { Format = ImageFormat.Unknown };

        if (data == null || data.Length < 12)
            return result;

        try
        {
            if (StartsWith(data, 0, 0xFF, 0xD8, 0xFF))
            {
                result.Format = ImageFormat.Jpeg;
                ParseJpeg(data, result);
                return result;
            }

            if (StartsWith(data, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A))
            {
                result.Format = ImageFormat.Png;
                ParsePng(data, result);
                return result;
            }

            if (StartsWithAscii(data, 0, "RIFF") && StartsWithAscii(data, 8, "WEBP"))
            {
                result.Format = ImageFormat.Webp;
                ParseWebp(data, result);
                return result;
            }

            if (StartsWithAscii(data, 0, "GIF87a") || StartsWithAscii(data, 0, "GIF89a"))
            {
                result.Format = ImageFormat.Gif;
                result.Width = data[6] | (data[7] << 8);
                result.Height = data[8] | (data[9] << 8);
                return result;
            }

            if (StartsWithAscii(data, 0, "BM"))
            {
                result.Format = ImageFormat.Bmp;
                return result;
            }

            if (StartsWith(data, 0, 0x49, 0x49, 0x2A, 0x00) ||
                StartsWith(data, 0, 0x4D, 0x4D, 0x00, 0x2A))
            {
                result.Format = ImageFormat.Tiff;
                return result;
            }

            if (StartsWith(data, 0, 0x00, 0x00, 0x01, 0x00))
            {
                result.Format = ImageFormat.Ico;
                return result;
            }

            if (LooksLikeSvg(data))
            {
                result.Format = ImageFormat.Svg;
                return result;
            }
        }
        catch (IndexOutOfRangeException)
        {
            // Truncated header; unknown format is the safe answer rather than a crash.
        }

        return result;
    }

    /// <summary>Formats the enhancer re-encodes.</summary>
    public static bool IsProcessable(ImageFormat format)
    {
        return format == ImageFormat.Jpeg || format == ImageFormat.Png || format == ImageFormat.Webp;
    }

    public static string GetMimeType(ImageFormat format)
    {
        switch (format)
        {
            case ImageFormat.Jpeg: return "image/jpeg";
            case ImageFormat.Png: return "image/png";
            case ImageFormat.Webp: return "image/webp";
            case ImageFormat.Gif: return "image/gif";
            case ImageFormat.Svg: return "image/svg+xml";
            case ImageFormat.Bmp: return "image/bmp";
            case ImageFormat.Tiff: return "image/tiff";
            case ImageFormat.Ico: return "image/x-icon";
            default: return "application/octet-stream";
        }
    }

    public static string GetExtension(ImageFormat format)
    {
        switch (format)
        {
            case ImageFormat.Jpeg: return ".jpg";
            case ImageFormat.Png: return ".png";
            case ImageFormat.Webp: return ".webp";
            case ImageFormat.Gif: return ".gif";
            case ImageFormat.Svg: return ".svg";
            case ImageFormat.Bmp: return ".bmp";
            case ImageFormat.Tiff: return ".tiff";
            case ImageFormat.Ico: return ".ico";
            default: return ".bin";
        }
    }

    // ---------------------------------------------------------------- internals

    private static bool StartsWith(byte[] data, int offset, params byte[] magic)
    {
        if (data == null || data.Length < offset + magic.Length)
            return false;

        for (var i = 0; i < magic.Length; i++)
        {
            if (data[offset + i] != magic[i])
                return false;
        }

        return true;
    }

    private static bool StartsWithAscii(byte[] data, int offset, string text)
    {
        return StartsWith(data, offset, System.Text.Encoding.ASCII.GetBytes(text));
    }

    private static int ReadUInt32BigEndian(byte[] data, int offset)
    {
        return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    private static int ReadUInt24LittleEndian(byte[] data, int offset)
    {
        return data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
    }

    private static int ReadUInt16BigEndian(byte[] data, int offset)
    {
        return (data[offset] << 8) | data[offset + 1];
    }

    /// <summary>Walks JPEG segments until the frame header (SOF0..SOF15) gives dimensions.</summary>
    private static void ParseJpeg(byte[] data, DetectedFormat result)
    {
        var offset = 2;
        var guard = 0;

        while (offset + 4 <= data.Length && guard++ < 10000)
        {
            if (data[offset] != 0xFF)
                return;

            var marker = data[offset + 1];

            // Fill bytes and standalone markers carry no length.
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
            {
                offset += 2;
                continue;
            }

            // Reaching end of image or start of scan without a frame header means no usable dimensions.
            if (marker == 0xD9 || marker == 0xDA)
                return;

            var segmentLength = ReadUInt16BigEndian(data, offset + 2);

            if (segmentLength < 2)
                return;

            var isSof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;

            if (isSof)
            {
                if (offset + 9 >= data.Length)
                    return;

                // offset+4 precision, offset+5..6 height, offset+7..8 width, offset+9 components
                result.BitDepth = data[offset + 4];
                result.Height = ReadUInt16BigEndian(data, offset + 5);
                result.Width = ReadUInt16BigEndian(data, offset + 7);
                result.IsCmyk = data[offset + 9] == 4;
                return;
            }

            offset += 2 + segmentLength;
        }
    }

    /// <summary>
    /// Reads the PNG IHDR and scans the chunks before IDAT for tRNS and acTL to learn
    /// whether alpha or animation is present.
    /// </summary>
    private static void ParsePng(byte[] data, DetectedFormat result)
    {
        // IHDR is always the first chunk: 8-byte signature + 4 length + "IHDR" + 13 payload.
        if (data.Length < 8 + 8 + 13 + 4 || !StartsWithAscii(data, 12, "IHDR"))
            return;

        // Width/height sit right after the "IHDR" type tag at signature + length field.
        result.Width = ReadUInt32BigEndian(data, 16);
        result.Height = ReadUInt32BigEndian(data, 20);
        result.BitDepth = data[24];

        // Colour type 4 = grey+alpha, 6 = RGBA: both carry real per-pixel alpha.
        var colorType = data[25];
        result.HasAlphaChannel = colorType == 4 || colorType == 6;

        var offset = 8;
        var guard = 0;

        while (offset + 8 <= data.Length && guard++ < 10000)
        {
            var length = ReadUInt32BigEndian(data, offset);

            if (length < 0)
                break;

            var type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);

            if (type == "IEND" || type == "IDAT")
                break;

            if (type == "acTL")
                result.IsAnimated = true;
            if (type == "tRNS")
                result.HasAlphaChannel = true;

            var next = (long)offset + 12 + length; // length + type + CRC around the payload
            if (next > data.Length)
                break;

            offset = (int)next;
        }
    }

    /// <summary>
    /// WEBP comes as a VP8X extended container (which carries alpha/animation flags), the
    /// simple VP8L lossless layout, or the simple VP8 lossy layout. Each is a distinct
    /// bitstream with its own dimension encoding, so all three are handled.
    /// </summary>
    private static void ParseWebp(byte[] data, DetectedFormat result)
    {
        result.BitDepth = 8;

        if (data.Length < 30)
            return;

        if (StartsWithAscii(data, 12, "VP8X"))
        {
            // Flags byte: animation = bit 1, alpha = bit 4.
            var flags = data[20];
            result.HasAlphaChannel = (flags & 0x10) != 0;
            result.IsAnimated = (flags & 0x02) != 0;

            // Canvas width minus one is stored as 24-bit little-endian at offset 24, same for height.
            result.Width = ReadUInt24LittleEndian(data, 24) + 1;
            result.Height = ReadUInt24LittleEndian(data, 27) + 1;
            return;
        }

        if (StartsWithAscii(data, 12, "VP8L"))
        {
            // Payload after the 0x2F signature byte packs width-1 (14 bits) and height-1 (14 bits).
            if (data[20] != 0x2F)
                return;

            var bits = data[21] | (data[22] << 8) | (data[23] << 16) | (data[24] << 24);
            result.Width = (bits & 0x3FFF) + 1;
            result.Height = ((bits >> 14) & 0x3FFF) + 1;
            result.HasAlphaChannel = ((bits >> 28) & 1) != 0;
            return;
        }

        if (StartsWithAscii(data, 12, "VP8 "))
        {
            // After the 3-byte frame tag sits the fixed header start code 0x9D 0x01 0x2A,
            // followed by 16-bit little-endian width and height.
            if (!StartsWith(data, 23, 0x9D, 0x01, 0x2A))
                return;

            result.Width = (data[26] | (data[27] << 8)) & 0x3FFF;
            result.Height = (data[28] | (data[29] << 8)) & 0x3FFF;
        }
    }

    private static bool LooksLikeSvg(byte[] data)
    {
        // Svg has no magic number, so look for an XML or svg root within the first KiB.
        var sampleLength = Math.Min(data.Length, 1024);
        var head = System.Text.Encoding.UTF8.GetString(data, 0, sampleLength);
        var trimmed = head.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

        return (trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("<!--", StringComparison.OrdinalIgnoreCase))
               && trimmed.Contains("<svg", StringComparison.OrdinalIgnoreCase);
    }
}
