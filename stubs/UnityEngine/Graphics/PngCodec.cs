// Stand-in for UnityEngine's PNG support (not Unity's code): a plain PNG encoder/decoder shared with the image conversion module.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEngine.ImageConversionModule")]

namespace UnityEngine
{
    // 8-bit PNG: writes RGBA (color type 6) with per-row adaptive filtering; reads gray (0), RGB (2),
    // gray+alpha (4) and RGBA (6), non-interlaced, all five filter types, CRCs checked.
    // Texture rows run bottom-up, PNG rows top-down.
    internal static class PngCodec
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        private static uint Crc(byte[] data, int offset, int count)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++) c = CrcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        internal static byte[] Encode(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.m_pixels;
            const int bpp = 4;
            int stride = w * bpp;
            byte[] prev = new byte[stride], cur = new byte[stride], best = new byte[stride], trial = new byte[stride];
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                for (int row = 0; row < h; row++)
                {
                    int y = h - 1 - row;
                    for (int x = 0; x < w; x++)
                    {
                        Color32 c = px[y * w + x];
                        cur[x * 4] = c.r; cur[x * 4 + 1] = c.g; cur[x * 4 + 2] = c.b; cur[x * 4 + 3] = c.a;
                    }
                    // Picks the filter with the smallest sum of absolute (signed) residuals.
                    int bestType = 0; long bestSum = long.MaxValue;
                    for (int type = 0; type <= 4; type++)
                    {
                        long sum = 0;
                        for (int i = 0; i < stride; i++)
                        {
                            int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                            byte v = (byte)(cur[i] - Predict(type, a, b, c));
                            trial[i] = v;
                            sum += v < 128 ? v : 256 - v;
                        }
                        if (sum < bestSum) { bestSum = sum; bestType = type; Buffer.BlockCopy(trial, 0, best, 0, stride); }
                    }
                    z.WriteByte((byte)bestType);
                    z.Write(best, 0, stride);
                    byte[] t = prev; prev = cur; cur = t;
                }
            }

            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            byte[] ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w); WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static int Predict(int type, int a, int b, int c)
        {
            switch (type)
            {
                case 1: return a;
                case 2: return b;
                case 3: return (a + b) >> 1;
                case 4:
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                default: return 0;
            }
        }

        private static void WriteBE(byte[] buf, int at, uint v)
        {
            buf[at] = (byte)(v >> 24); buf[at + 1] = (byte)(v >> 16); buf[at + 2] = (byte)(v >> 8); buf[at + 3] = (byte)v;
        }

        private static uint ReadBE(byte[] buf, int at)
        {
            return ((uint)buf[at] << 24) | ((uint)buf[at + 1] << 16) | ((uint)buf[at + 2] << 8) | buf[at + 3];
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] chunk = new byte[12 + data.Length];
            WriteBE(chunk, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) chunk[4 + i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, chunk, 8, data.Length);
            WriteBE(chunk, 8 + data.Length, Crc(chunk, 4, 4 + data.Length));
            s.Write(chunk, 0, chunk.Length);
        }

        // False when the bytes are not a PNG this decoder reads (or are damaged).
        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data == null || data.Length < Signature.Length + 12) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;

            int w = 0, h = 0, colorType = -1;
            MemoryStream idat = new MemoryStream();
            bool sawEnd = false;
            int pos = Signature.Length;
            while (pos + 12 <= data.Length)
            {
                uint len = ReadBE(data, pos);
                if (len > (uint)(data.Length - pos - 12)) return false;
                string type = new string(new[] { (char)data[pos + 4], (char)data[pos + 5], (char)data[pos + 6], (char)data[pos + 7] });
                int body = pos + 8;
                if (Crc(data, pos + 4, 4 + (int)len) != ReadBE(data, body + (int)len)) return false;
                if (type == "IHDR")
                {
                    if (len < 13) return false;
                    w = (int)ReadBE(data, body); h = (int)ReadBE(data, body + 4);
                    int depth = data[body + 8]; colorType = data[body + 9];
                    // Bit depths other than 8 and interlaced images fail here, and so do palette
                    // images (color type 3) on the next check, while Unity's LoadImage reads such
                    // files.
                    if (w <= 0 || h <= 0 || depth != 8 || data[body + 10] != 0 || data[body + 11] != 0 || data[body + 12] != 0) return false;
                    if (colorType != 0 && colorType != 2 && colorType != 4 && colorType != 6) return false;
                }
                else if (type == "IDAT") idat.Write(data, body, (int)len);
                else if (type == "IEND") { sawEnd = true; break; }
                pos = body + (int)len + 4;
            }
            if (!sawEnd || colorType < 0 || idat.Length == 0) return false;

            int bpp = colorType == 0 ? 1 : colorType == 4 ? 2 : colorType == 2 ? 3 : 4;
            int stride = w * bpp;
            byte[] raw = new byte[(long)h * (stride + 1)];
            try
            {
                idat.Position = 0;
                using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return false;
                }
            }
            catch (InvalidDataException) { return false; }

            Color32[] result = new Color32[w * h];
            byte[] prev = new byte[stride], cur = new byte[stride];
            for (int row = 0; row < h; row++)
            {
                int at = row * (stride + 1);
                int filter = raw[at];
                if (filter > 4) return false;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    cur[i] = (byte)(raw[at + 1 + i] + Predict(filter, a, b, c));
                }
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    int p = x * bpp;
                    Color32 col;
                    switch (colorType)
                    {
                        case 0: col = new Color32(cur[p], cur[p], cur[p], 255); break;
                        case 4: col = new Color32(cur[p], cur[p], cur[p], cur[p + 1]); break;
                        case 2: col = new Color32(cur[p], cur[p + 1], cur[p + 2], 255); break;
                        default: col = new Color32(cur[p], cur[p + 1], cur[p + 2], cur[p + 3]); break;
                    }
                    result[y * w + x] = col;
                }
                byte[] t = prev; prev = cur; cur = t;
            }
            width = w; height = h; pixels = result;
            return true;
        }
    }
}
