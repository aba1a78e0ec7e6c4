/*
 * Exposes a tab's IsSecure value under the extension name IsHttps.
 */
namespace RenbeMex;

internal static class TabExtensions
{
    public static bool IsHttps(this BrowserTab t) => t.IsSecure;
}
