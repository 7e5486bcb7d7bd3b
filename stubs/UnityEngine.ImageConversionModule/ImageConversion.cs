// Stand-in for UnityEngine's ImageConversion (engine not available here): decodes PNG/JPG through StbImageSharp into the texture
using System;
using StbImageSharp;

namespace UnityEngine;

public static class ImageConversion
{
    public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex is null) throw new NullReferenceException("LoadImage: texture is null");
        if (data == null || data.Length == 0) return false;
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        if (image == null || image.Width <= 0 || image.Height <= 0) return false;
        bool jpeg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
        int w = image.Width, h = image.Height;
        // PNG data becomes RGBA32 in this stub, whereas Unity loads PNG as ARGB32; JPG becomes
        // RGB24 in both.
        tex.Reinitialize(w, h, jpeg ? TextureFormat.RGB24 : TextureFormat.RGBA32, tex.mipmapCount > 1);
        var pixels = new Color32[w * h];
        // stb gives row 0 at the top; the engine's row 0 is the bottom.
        for (int y = 0; y < h; y++)
        {
            int src = (h - 1 - y) * w * 4;
            for (int x = 0; x < w; x++, src += 4)
                pixels[y * w + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
        }
        tex.SetPixels32(pixels);
        tex.Apply(true, markNonReadable);
        return true;
    }
}
