using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenbeMex;

internal static class WebViewExtensions
{
    /// <summary>Le contrôle WPF garde son CoreWebView2Controller dans une propriété interne de WebView2Base.</summary>
    private static readonly PropertyInfo? ControllerProperty =
        typeof(WebView2Base).GetProperty("CoreWebView2Controller", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>Le contrôleur du WebView2, null s'il n'est pas accessible.</summary>
    public static CoreWebView2Controller? GetController(this WebView2 view)
    {
        try { return ControllerProperty?.GetValue(view) as CoreWebView2Controller; }
        catch (Exception ex) { Log.Error("controller", ex); return null; }
    }
}
