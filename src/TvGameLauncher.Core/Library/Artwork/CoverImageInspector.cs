/*
 * Reads width and height from the header bytes of a PNG, JPEG or WebP image, trying the formats in
 * that order and stopping at the first that recognises the data. Each reader checks its format's
 * signature, then takes dimensions from fixed offsets or, for JPEG, walks marker segments until a
 * start-of-frame. IsUsablePortraitCover then accepts only sizes of at least 200x250 that are
 * strictly taller than wide, so 300x300 fails.
 */
using System.Buffers.Binary;

namespace TvGameLauncher.Core.Library.Artwork;

/// <summary>Reads intrinsic pixel size from raster headers without decoding pixels.</summary>
public static class CoverImageInspector
{
    /// <summary>Minimum width for a card cover (portrait preferred).</summary>
    public const int MinPortraitWidth = 200;

    /// <summary>Minimum height for a card cover.</summary>
    public const int MinPortraitHeight = 250;

    public static bool IsUsablePortraitCover(int width, int height) =>
        width >= MinPortraitWidth && height >= MinPortraitHeight && height > width;

    public static bool TryReadDimensions(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Twelve bytes cover the RIFF/WEBP check; each reader enforces its own larger minimum.
        if (data.Length < 12) return false;

        if (TryReadPng(data, out width, out height)) return true;
        if (TryReadJpeg(data, out width, out height)) return true;
        if (TryReadWebP(data, out width, out height)) return true;
        return false;
    }

    private static bool TryReadPng(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (data.Length < 24) return false;
        // The fixed PNG signature, then IHDR as the first chunk type; width and height follow as
        // big-endian 32-bit values.
        if (data[0] != 0x89 || data[1] != 0x50 || data[2] != 0x4E || data[3] != 0x47 ||
            data[4] != 0x0D || data[5] != 0x0A || data[6] != 0x1A || data[7] != 0x0A)
            return false;
        if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            return false;

        var w = BinaryPrimitives.ReadInt32BigEndian(data.Slice(16, 4));
        var h = BinaryPrimitives.ReadInt32BigEndian(data.Slice(20, 4));
        if (w <= 0 || h <= 0) return false;

        width = w;
        height = h;
        return true;
    }

    private static bool TryReadJpeg(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;

        var index = 2;
        while (index < data.Length)
        {
            // Each step must start on a marker prefix; repeated fill bytes are skipped before
            // reading the marker code.
            if (data[index] != 0xFF) break;
            while (index < data.Length && data[index] == 0xFF)
                index++;
            if (index >= data.Length) break;

            var marker = data[index++];
            if (marker == 0x00) break;
            // Standalone markers have no length field and are stepped over; start-of-scan or a
            // truncated length ends the search.
            if (marker == 0xD8) continue;
            if (marker == 0xD9 || marker == 0x01) continue;
            if (marker is >= 0xD0 and <= 0xD7) continue;
            if (marker == 0xDA || index + 2 > data.Length) break;

            var segmentLength = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(index, 2));
            if (segmentLength < 2) break;

            // Start-of-frame markers: after the 2-byte length come precision (1 byte), height (2)
            // and width (2), hence offsets 3 and 5.
            if (marker is >= 0xC0 and <= 0xC3 or 0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF)
            {
                if (segmentLength < 7 || index + 7 > data.Length) break;
                var h = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(index + 3, 2));
                var w = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(index + 5, 2));
                if (w <= 0 || h <= 0) break;
                width = w;
                height = h;
                return true;
            }

            // The length counts its own two bytes, so this lands on the next marker.
            index += segmentLength;
        }

        return false;
    }

    private static bool TryReadWebP(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (data.Length < 30) return false;
        if (data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F' ||
            data[8] != 'W' || data[9] != 'E' || data[10] != 'B' || data[11] != 'P')
            return false;

        if (data[12] == 'V' && data[13] == 'P' && data[14] == '8' && data[15] == 'X')
        {
            // VP8X stores canvas size minus one as 24-bit little-endian values: bytes 7F 07 00
            // give 1919 + 1 = 1920.
            var w = 1 + (data[24] | (data[25] << 8) | (data[26] << 16));
            var h = 1 + (data[27] | (data[28] << 8) | (data[29] << 16));
            if (w > 0 && h > 0)
            {
                width = w;
                height = h;
                return true;
            }
            return false;
        }

        if (data[12] == 'V' && data[13] == 'P' && data[14] == '8' && data[15] == ' ')
        {
            // Lossy VP8: after the keyframe start code each side is 14 bits; the mask drops the
            // top two scaling bits.
            if (data[23] == 0x9D && data[24] == 0x01 && data[25] == 0x2A)
            {
                var w = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(26, 2)) & 0x3FFF;
                var h = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(28, 2)) & 0x3FFF;
                if (w > 0 && h > 0)
                {
                    width = w;
                    height = h;
                    return true;
                }
            }
            return false;
        }

        if (data[12] == 'V' && data[13] == 'P' && data[14] == '8' && data[15] == 'L' && data[20] == 0x2F)
        {
            // Lossless VP8L packs width minus one in the low 14 bits and height minus one in the
            // next 14 bits of one little-endian word.
            var b = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(21, 4));
            var w = (int)((b & 0x3FFF) + 1);
            var h = (int)(((b >> 14) & 0x3FFF) + 1);
            if (w > 0 && h > 0)
            {
                width = w;
                height = h;
                return true;
            }
        }

        return false;
    }
}
