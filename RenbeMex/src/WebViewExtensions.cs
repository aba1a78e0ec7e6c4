using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenbeMex;

internal static class WebViewExtensions
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>Le contrôle WPF tient un WebView2Base (non public), qui garde le CoreWebView2Controller dans une propriété interne.</summary>
    private static readonly FieldInfo? BaseField = typeof(WebView2).GetField("m_webview2Base", Members);
    private static readonly PropertyInfo? ControllerProperty = BaseField?.FieldType.GetProperty("CoreWebView2Controller", Members);

    /// <summary>Le contrôleur du WebView2, null s'il n'est pas accessible.</summary>
    public static CoreWebView2Controller? GetController(this WebView2 view)
    {
        try { return ControllerProperty?.GetValue(BaseField!.GetValue(view)) as CoreWebView2Controller; }
        catch (Exception ex) { Log.Error("controller", ex); return null; }
    }
}
