using System.Diagnostics;
using Microsoft.Win32;

namespace RenbeMex;

/// <summary>Registers/unregisters the app as an OS default browser (HTTP/HTTPS + HTML files).</summary>
internal static class DefaultBrowser
{
    private const string AppKey = @"Software\Clients\StartMenuInternet\RenbeMex";
    private const string UrlProgId = "RenbeMexURL";
    private const string HtmlProgId = "RenbeMexHTML";

    public static void Register()
    {
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Chemin de l'exécutable introuvable");
        string cmd = $"\"{exe}\" \"%1\"";
        // ",0" selects the first icon resource inside the executable.
        string icon = $"\"{exe}\",0";

        using var hkcu = Registry.CurrentUser;

        // file/URL handler ProgIDs
        foreach (var (progId, desc) in new[] { (UrlProgId, "RenbeMex URL"), (HtmlProgId, "RenbeMex Document HTML") })
        {
            using var pk = hkcu.CreateSubKey(@"Software\Classes\" + progId)!;
            pk.SetValue("", desc);
            // An empty "URL Protocol" value marks only the URL ProgID as a protocol handler. The
            // HTML ProgID serves file types.
            if (progId == UrlProgId) pk.SetValue("URL Protocol", "");
            using (var ic = pk.CreateSubKey("DefaultIcon")!) ic.SetValue("", icon);
            using (var op = pk.CreateSubKey(@"shell\open\command")!) op.SetValue("", cmd);
        }

        // capabilities (for the "Default Apps" UI)
        using (var app = hkcu.CreateSubKey(AppKey)!)
        {
            app.SetValue("", "RenbeMex");
            using (var ic = app.CreateSubKey("DefaultIcon")!) ic.SetValue("", icon);
            using (var op = app.CreateSubKey(@"shell\open\command")!) op.SetValue("", $"\"{exe}\"");
            using var cap = app.CreateSubKey("Capabilities")!;
            cap.SetValue("ApplicationName", "RenbeMex");
            cap.SetValue("ApplicationDescription", "Navigateur rapide, léger et personnalisable");
            cap.SetValue("ApplicationIcon", icon);
            using (var ua = cap.CreateSubKey("URLAssociations")!)
            {
                ua.SetValue("http", UrlProgId);
                ua.SetValue("https", UrlProgId);
            }
            using (var fa = cap.CreateSubKey("FileAssociations")!)
            {
                foreach (string ext in new[] { ".htm", ".html", ".xhtml", ".shtml" })
                    fa.SetValue(ext, HtmlProgId);
            }
        }

        // This entry points at the Capabilities key. Without it the app is not listed in the
        // Default Apps UI.
        using (var reg = hkcu.CreateSubKey(@"Software\RegisteredApplications")!)
            reg.SetValue("RenbeMex", AppKey + @"\Capabilities");
    }

    public static void Unregister()
    {
        using var hkcu = Registry.CurrentUser;
        // The paths match the ProgID constants. With throwOnMissingSubKey false, missing keys are
        // skipped, so repeat calls do not throw.
        hkcu.DeleteSubKeyTree(@"Software\Classes\RenbeMexURL", false);
        hkcu.DeleteSubKeyTree(@"Software\Classes\RenbeMexHTML", false);
        hkcu.DeleteSubKeyTree(AppKey, false);
        using var reg = hkcu.OpenSubKey(@"Software\RegisteredApplications", true);
        reg?.DeleteValue("RenbeMex", false);
    }

    public static void RegisterAndOpenSettings()
    {
        Register();
        // Only registration is done here; the user still chooses the default in Settings. A launch
        // failure is ignored because the keys are already written.
        try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); }
        catch { /* ignore */ }
    }
}
