// Stand-in for UnityEngine's ImageConversion (not Unity's code): PNG bytes to and from a Texture2D's pixels.
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return PngCodec.Encode(tex);
        }

        // Resizes the texture to the image and fills it (RGBA32); false, texture untouched, when the bytes are no readable PNG.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!PngCodec.TryDecode(data, out int width, out int height, out Color32[] pixels)) return false;
            tex.Reinitialize(width, height);
            tex.m_pixels = pixels;
            tex.format = TextureFormat.RGBA32;
            return true;
        }
    }
}
