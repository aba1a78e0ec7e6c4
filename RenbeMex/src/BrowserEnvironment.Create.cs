using RenbeMex.Core;
using Microsoft.Web.WebView2.Core;

namespace RenbeMex;

internal sealed partial class BrowserEnvironment
{
    /// <summary>
    /// Crée l'environnement WebView2 : moteur téléchargé s'il y en a un, sinon le runtime du système ;
    /// un moteur téléchargé qui refuse de démarrer est abandonné jusqu'au prochain lancement.
    /// </summary>
    private async Task<CoreWebView2Environment> CreateAsync()
    {
        if (!IsPrivate) await WaitForProfileFreeAsync();
        var folder = EngineFolderInUse;
        GuardProfileAgainstDowngrade(folder);
        var options = new CoreWebView2EnvironmentOptions(BuildArguments(Svc.Settings.Current));
        CoreWebView2Environment env;
        try
        {
            env = await CoreWebView2Environment.CreateAsync(folder, UserDataDir, options);
        }
        catch (Exception ex) when (folder is not null)
        {
            Log.Error("engine-start", ex);
            AbandonEngineFolder();
            // Le runtime du système est peut-être plus ancien que celui qui a ouvert le profil.
            GuardProfileAgainstDowngrade(null);
            env = await CoreWebView2Environment.CreateAsync(null, UserDataDir, options);
        }
        RuntimeVersion = env.BrowserVersionString;
        RememberEngineMajor(RuntimeVersion);
        return env;
    }
}
