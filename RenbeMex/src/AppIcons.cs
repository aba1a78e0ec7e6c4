using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenbeMex;

/// <summary>
/// Logo de l'application. L'image d'origine manque : c'est une image vide (transparente) qui
/// tient sa place, la même pour tous les thèmes.
/// </summary>
internal static class AppIcons
{
    public static ImageSource Logo { get; } = Blank();

    public static ImageSource For(string themeId) => Logo;

    private static ImageSource Blank()
    {
        var image = BitmapSource.Create(32, 32, 96, 96, PixelFormats.Bgra32, null, new byte[32 * 32 * 4], 32 * 4);
        image.Freeze();
        return image;
    }
}
