using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Sentinel.UI.Servicos;

/// <summary>
/// Gera a prévia da imagem cobrindo a tela e aplica como papel de parede nativo do Windows,
/// gravando o estilo escolhido no registro do usuário.
/// </summary>
public static class PreviaPapelParede
{
    /// <summary>
    /// SPI_SETDESKWALLPAPER; the flags persist the change to the user profile and broadcast it to
    /// running applications.
    /// </summary>
    private const int SpiSetDeskWallpaper = 0x0014;
    private const int SpifUpdateIniFile = 0x01;
    private const int SpifSendChange = 0x02;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int acao, int param, string valor, int flags);

    /// <summary>
    /// Resolução primária em pixels físicos (DesktopHorzRes/DesktopVertRes), sem System.Windows.Forms.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int indice);

    /// <summary>
    /// Values passed to GetDeviceCaps; they report the desktop size in physical pixels regardless
    /// of DPI scaling.
    /// </summary>
    private const int DesktopVertRes = 117;
    private const int DesktopHorzRes = 118;

    /// <summary>
    /// Mapeia o estilo escolhido para os valores do registro WallpaperStyle/TileWallpaper:
    ///  2=Stretch 6=Fit 10=Fill 0=Center e tile, 22=Span.
    /// </summary>
    private static (string Estilo, string Lado) Mapear(string? escolhido) => (escolhido ?? "").Trim().ToLowerInvariant() switch
    {
        "fit"     => ("6",  "0"),
        "stretch" => ("2",  "0"),
        "center"  => ("0",  "0"),
        "tile"    => ("0",  "1"),
        "span"    => ("22", "0"),
        _         => ("10", "0")    // fill (padrão)
    };

    /// <summary>
    /// Resolução primária em pixels físicos - base para o JPG de prévia que cobre a tela.
    /// </summary>
    public static (int Largura, int Altura) ResolucaoTela()
    {
        // A null window handle gives the DC of the whole screen, and it must be released with the
        // same null handle.
        var dc = GetDC(IntPtr.Zero);
        try
        {
            return (GetDeviceCaps(dc, DesktopHorzRes), GetDeviceCaps(dc, DesktopVertRes));
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, dc);
        }
    }

    /// <summary>
    /// Gera uma prévia do tamanho da tela que sempre a cobre inteira (scale-to-cover + corte
    /// central) e grava como JPG em <paramref name="destino"/>.
    /// </summary>
    public static bool GerarCobrindoTela(string origem, string destino)
    {
        try
        {
            var (w, h) = ResolucaoTela();
            // A zero size from GetDeviceCaps would make the Bitmap constructor throw and the scale
            // infinite, so it is rejected first.
            if (w <= 0 || h <= 0)
            {
                return false;
            }

            using var img = System.Drawing.Image.FromFile(origem);
            // Taking the larger ratio makes the image cover both dimensions. Example: 1920x1080
            // screen, 1000x1000 image gives scale 1.92, source crop 1000x562.5, centred at y
            // 218.75.
            var escala = Math.Max((double)w / img.Width, (double)h / img.Height);
            var cw = w / escala;
            var ch = h / escala;
            var recorte = new System.Drawing.RectangleF(
                (float)((img.Width - cw) / 2.0), (float)((img.Height - ch) / 2.0),
                (float)cw, (float)ch);

            using var saida = new System.Drawing.Bitmap(w, h);
            using (var g = System.Drawing.Graphics.FromImage(saida))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                using var atributos = new System.Drawing.Imaging.ImageAttributes();
                // TileFlipXY avoids a dark fringe at the edges that high-quality interpolation
                // would otherwise sample from outside the crop.
                atributos.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                g.DrawImage(img, new System.Drawing.Rectangle(0, 0, w, h),
                    recorte.X, recorte.Y, recorte.Width, recorte.Height,
                    System.Drawing.GraphicsUnit.Pixel, atributos);
            }

            var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parametros = new System.Drawing.Imaging.EncoderParameters(1);
            parametros.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, 95L);
            saida.Save(destino, jpeg, parametros);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Grava o estilo escolhido no registro e aplica a imagem como wallpaper nativo.
    /// </summary>
    public static bool Aplicar(string caminhoImagem, string? estilo)
    {
        if (string.IsNullOrWhiteSpace(caminhoImagem) || !File.Exists(caminhoImagem))
        {
            return false;
        }

        try
        {
            var (estiloPapel, lado) = Mapear(estilo);
            // The style values are written before SystemParametersInfo, because Windows reads them
            // when the wallpaper is applied.
            using (var chave = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop")!)
            {
                chave.SetValue("WallpaperStyle", estiloPapel);
                chave.SetValue("TileWallpaper", lado);
            }
            return SystemParametersInfo(SpiSetDeskWallpaper, 0, caminhoImagem,
                SpifUpdateIniFile | SpifSendChange);
        }
        catch
        {
            return false;
        }
    }
}
