using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Vitral.Services;

/// <summary>Ícone nitido (32bpp pré-multiplicado do Shell) e a cor mais viva dele.</summary>
public sealed class AppIcon
{
    public ImageSource Image = null!;
    public Color Color;
}

/// <summary>Ícone do Explorer por PATH (SHCreateItemFromParsingName), por AUMID (shell:AppsFolder) ou por um STREAM. Cache por path.</summary>
public static class Icons
{
    /// <summary>
    /// Keys ignore case. A failed lookup is stored as null and returned as null afterwards without
    /// retrying.
    /// </summary>
    private static readonly Dictionary<string, AppIcon?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public static AppIcon? ForPath(string path) => string.IsNullOrEmpty(path) ? null : Get(path);
    public static AppIcon? ForAumid(string aumid) =>
        string.IsNullOrEmpty(aumid) ? null : Get("shell:AppsFolder\\" + aumid);

    /// <summary>Nome amigável como o Explorer exibe.</summary>
    public static string? DisplayName(string parsingName)
    {
        try
        {
            var item = ShellNative.Item(parsingName);
            if (item == null) return null;
            item.GetDisplayName(0 /*SIGDN_NORMALDISPLAY*/, out var name);
            Marshal.ReleaseComObject(item);
            return name;
        }
        catch { return null; }
    }

    // Item do Shell + IShellItemImageFactory: o ícone como o Explorer exibe.
    private static AppIcon? Get(string parsingName)
    {
        if (_cache.TryGetValue(parsingName, out var hit)) return hit;
        AppIcon? icon = null;
        try
        {
            var item = ShellNative.Item(parsingName);
            if (item is IShellItemImageFactory factory && factory.GetImage(new SIZE(96, 96), 0x5 /*BIGGERSIZEOK|ICONONLY*/, out var hbmp) == 0 && hbmp != IntPtr.Zero)
                try { icon = FromHBitmap(hbmp); }
                finally { Native.DeleteObject(hbmp); }
            if (item != null) Marshal.ReleaseComObject(item);
        }
        catch { }
        _cache[parsingName] = icon;
        return icon;
    }

    private static AppIcon? FromHBitmap(IntPtr hbmp)
    {
        Native.GetObject(hbmp, Marshal.SizeOf<Native.BITMAP>(), out var bm);
        // Height may be negative for top-down bitmaps, hence Abs. The header below asks for a
        // negative height so rows come out top-down, the order BitmapSource.Create expects.
        int w = bm.bmWidth, h = Math.Abs(bm.bmHeight);
        if (w <= 0 || h <= 0) return null;
        var bi = new Native.BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
        // 32 bpp: a 96×96 icon needs 36,864 bytes.
        var px = new byte[w * h * 4];
        var dc = Native.GetDC(IntPtr.Zero);
        try { Native.GetDIBits(dc, hbmp, 0, (uint)h, px, ref bi, 0); }
        finally { Native.ReleaseDC(IntPtr.Zero, dc); }
        var hasAlpha = false;
        // A bitmap whose alpha bytes are all zero carries no alpha channel. Its pixels are made
        // opaque, otherwise the icon would draw invisible.
        for (var i = 3; i < px.Length; i += 4) if (px[i] != 0) { hasAlpha = true; break; }
        if (!hasAlpha) for (var i = 3; i < px.Length; i += 4) px[i] = 255;
        var img = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, px, w * 4);
        img.Freeze();
        return new AppIcon { Image = img, Color = Dominant(px) };
    }

    /// <summary>Ícone vindo de um stream de imagem.</summary>
    public static AppIcon? FromStream(Stream s)
    {
        try
        {
            var src = new BitmapImage();
            src.BeginInit();
            // OnLoad decodes at EndInit, so the stream may be closed afterwards.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.StreamSource = s;
            src.EndInit();
            src.Freeze();
            // Image keeps the decoded source; only the colour comes from a Pbgra32 copy, the
            // layout Dominant reads.
            var fcb = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
            int w = fcb.PixelWidth, h = fcb.PixelHeight;
            var px = new byte[w * h * 4];
            fcb.CopyPixels(px, w * 4, 0);
            return new AppIcon { Image = src, Color = Dominant(px) };
        }
        catch { return null; }
    }

    public static readonly Color Neutra = Color.FromRgb(154, 163, 181);   // fallback quando não há cor
    private static readonly Color[] Paleta =
    {
        Color.FromRgb(127, 184, 255), Color.FromRgb(179, 155, 255), Color.FromRgb(111, 216, 154), Color.FromRgb(255, 168, 107),
        Color.FromRgb(255, 143, 184), Color.FromRgb(95, 212, 216), Color.FromRgb(242, 201, 76), Color.FromRgb(232, 124, 124),
    };

    // Cor estável por NOME: a cor muda só se o nome mudar.
    public static Color CorDoNome(string? nome)
    {
        var h = 2166136261u;   // FNV-1a
        // 32-bit FNV-1a over the lower-cased name, wrapping on overflow. Null and empty map to the
        // same colour.
        foreach (var c in (nome ?? "").ToLowerInvariant()) h = (h ^ c) * 16777619;
        return Paleta[h % (uint)Paleta.Length];
    }

    // Ergue a luminância de uma cor escura para que fique legível sobre o fundo escuro.
    public static Color Vivid(Color c)
    {
        var max = Math.Max(c.R, Math.Max(c.G, c.B));
        if (max < 1) return Neutra;                   // ícone todo transparente ou preto puro
        // Colours whose brightest channel is under 170 are scaled up proportionally: (40, 80, 20)
        // gives k = 2.125 and (85, 170, 42).
        var k = max < 170 ? 170.0 / max : 1.0;
        byte L(int v) => (byte)Math.Min(255, v * k);
        return Color.FromRgb(L(c.R), L(c.G), L(c.B));
    }

    // A cor do ícone: média ponderada por vivacidade, para um píxel neutro (cinza/branco/preto de um ícone monocromo)
    // pesar quase nada.
    private static Color Dominant(byte[] px)
    {
        double R = 0, G = 0, B = 0, wsum = 0;
        // Steps of 16 bytes give a 96×96 icon 2,304 samples.
        for (var i = 0; i < px.Length; i += 16)   // BGRA, um píxel a cada quatro; translúcidos ficam de fora
        {
            if (px[i + 3] < 200) continue;
            double b = px[i], g = px[i + 1], r = px[i + 2];
            var max = Math.Max(r, Math.Max(g, b));
            var min = Math.Min(r, Math.Min(g, b));
            if (max < 40) continue;                   // preto-chapado, sem cor
            var sat = (max - min) / max;              // saturação HSV
            // A pure red pixel weighs 1.02 and a grey one 0.02, so one saturated pixel outweighs
            // about fifty grey ones.
            var w = sat * sat + 0.02;                 // piso pequeno: píxeis cinza ainda contam um pouco
            R += r * w; G += g * w; B += b * w; wsum += w;
        }
        // An icon with only grey samples needs 50 of them to reach weight 1; below that the
        // neutral colour is used.
        if (wsum < 1) return Neutra;
        return Vivid(Color.FromRgb((byte)(R / wsum), (byte)(G / wsum), (byte)(B / wsum)));
    }
}
