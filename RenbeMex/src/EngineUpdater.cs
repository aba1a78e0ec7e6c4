using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace RenbeMex;

/// <summary>
/// Mise à jour du « moteur » Microsoft Edge WebView2, sur demande.
/// On télécharge le programme d'installation <b>officiel et signé</b> de Microsoft depuis microsoft.com
/// (<c>go.microsoft.com/fwlink/p/?LinkId=2124703</c>) et on le lance en mode silencieux, avec élévation.
/// L'installateur télécharge ensuite le runtime « Evergreen » standard de Microsoft.
///
/// <para>Sécurité : HTTPS, fichier borné en taille, signature Authenticode vérifiée
/// (chaîne + éditeur « Microsoft Corporation ») avant exécution. Rien de notre application n'est téléchargé
/// ni transmis ailleurs. En cas d'erreur, on ne remonte qu'un message utilisateur intelligible.</para></summary>
internal static class EngineUpdater
{
    /// <summary>Programme d'installation officiel (runtime Evergreen) de Microsoft.</summary>
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>Identifiant du produit WebView2 dans l'« Edge Update ».</summary>
    private const string ClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    // ---- Diagnostic : pourquoi l'installation peut échouer -------------------------
    //
    // Sur les postes gérés, la stratégie Windows « Edge Update » peut interdire l'installation (0) ou les mises à
    // jour (0 ou 2) de WebView2. Le programme d'installation officiel de Microsoft échoue alors lui aussi.

    /// <summary>Commandes PowerShell (à exécuter en administrateur) qui autorisent l'installation et la mise à jour
    /// de WebView2 dans la stratégie « Edge Update ».</summary>
    public const string UnblockCommands =
        "$k = 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\EdgeUpdate'\r\n" +
        "Set-ItemProperty -Path $k -Name 'Install" + ClientGuid + "' -Value 1 -Type DWord\r\n" +
        "Set-ItemProperty -Path $k -Name 'Update" + ClientGuid + "' -Value 1 -Type DWord";

    /// <summary>
    /// Montages de la stratégie Windows « Edge Update » sur cet ordinateur. Lu sur <b>les deux vues</b> du registre
    /// (registre 64 bits ET noeud de compatibilité 32 bits — un montage d'Intune ou de GPO peut atterrir dans l'un ou
    /// l'autre) et <b>par produit</b> : la valeur propre au produit (<c>Install</c>/<c>Update</c> suivi de
    /// l'identifiant) l'emporte sur les valeurs « toutes applications » (<c>InstallDefault</c>/<c>UpdateDefault</c>).
    /// </summary>
    /// <returns><c>InstallBlocked</c> ⇒ l'« Edge Update » refuse d'installer WebView2. <c>Details</c> décrit la
    /// première clé restrictive trouvée (vide si aucune).</returns>
    public static Policy ReadPolicy()
    {
        var paths = new[] {
            @"SOFTWARE\Policies\Microsoft\EdgeUpdate",
            @"SOFTWARE\WOW6432Node\Policies\Microsoft\EdgeUpdate"
        };
        // Only DWORD values, read back as int, count. A missing value or one of another type gives
        // null.
        int? Get(RegistryKey k, string name) => k.GetValue(name) is int v ? v : null;

        foreach (var path in paths)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                if (key is null) continue;

                // The per-product value wins, and the "Default" value is used only when the
                // product value is absent.
                int? install = Get(key, "Install" + ClientGuid) ?? Get(key, "InstallDefault");
                int? update = Get(key, "Update" + ClientGuid) ?? Get(key, "UpdateDefault");

                // The first restrictive view returns at once, so the other view is never read.
                // Update 0 or 2 fills Details, but InstallBlocked is true only when the install
                // value is exactly 0.
                if (install is 0 || update is 0 or 2)
                    return new Policy(InstallBlocked: install == 0,
                        Details: $"HKLM\\{path} : installation = {install?.ToString() ?? "—"}, " +
                                 $"mises à jour = {update?.ToString() ?? "—"}");
            }
            catch
            {
                // Illisible dans cette vue : le diagnostic reste possible avec l'autre.
            }
        }
        // Neither view holds a restriction, so Details stays empty.
        return new Policy(false, "");
    }

    public sealed record Policy(bool InstallBlocked, string Details);

    /// <returns>Version installée maintenant (null si toujours introuvable).</returns>
    public static string? InstalledVersion()
    {
        string? found = null;
        var places = new (RegistryHive Hive, RegistryView View)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Default),
        };
        foreach (var place in places)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(place.Hive, place.View);
                // Within the same view, the WOW6432Node path is tried only if the direct path is
                // missing.
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + ClientGuid)
                             ?? baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + ClientGuid);
                // Unparsable "pv" strings are skipped, so Version.Parse(found) cannot fail: found
                // only ever holds a string that already parsed.
                if (key?.GetValue("pv") is string pv
                    && Version.TryParse(pv, out var v)
                    && (found is null || v > Version.Parse(found)))
                {
                    found = pv;
                }
            }
            catch
            {
                /* registre illisible : entrée ignorée */
            }
        }
        return found;
    }

    /// <summary>
    /// The policy is checked before any download. The tuple carries the new version only on
    /// success.
    /// </summary>
    public static async Task<(bool ok, string message, string? newVersion)> UpdateAsync()
    {
        // Si une stratégie interdit l'installation, inutile de tenter.
        if (ReadPolicy().InstallBlocked)
            return (false,
                "Une règle de ce PC (stratégie Windows « Edge Update ») interdit l'installation de WebView2 : la mise à jour est refusée avant même de commencer. La solution est expliquée dans Paramètres › À propos.",
                null);

        // A fixed folder under the temp path. CreateDirectory does nothing if it already exists,
        // and the file name is reused on each run.
        var dir = Path.Combine(Path.GetTempPath(), "renbemex-engine");
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "MicrosoftEdgeWebview2Setup.exe");

        try
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("RenbeMex-EngineUpdater");
                var bytes = await http.GetByteArrayAsync(BootstrapperUrl);
                // Bounds of 300,000 to 30,000,000 bytes. A body outside them is never written to
                // disk.
                if (bytes.Length < 300_000 || bytes.Length > 30_000_000)
                    return (false, "Le fichier téléchargé n'est pas celui attendu : mise à jour annulée.", null);
                await File.WriteAllBytesAsync(exe, bytes);
            }

            // Signature Authenticode vérifiée AVANT l'exécution (chaîne + éditeur Microsoft).
            if (!IsSignedByMicrosoft(exe))
            {
                TryDelete(exe);
                return (false, "La signature numérique de Microsoft n'a pas pu être vérifiée : mise à jour annulée par sécurité.", null);
            }

            // Read before launch so that a version change can show success despite a non-zero exit
            // code.
            var before = InstalledVersion();

            // « /silent /install » : installation silencieuse. Élévation demandée via une invite
            // Windows standard (UAC) : aucun mode d'élévation permanent.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, "/silent /install")
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            // Process.Start can return null when ShellExecute does not start a new process.
            if (proc is null)
                return (false, "Impossible de lancer l'installateur de Microsoft.", null);

            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            await proc.WaitForExitAsync(cts.Token);

            var after = InstalledVersion();
            // Either signal counts as success. For example, if "pv" goes from "119.0.1" to
            // "120.0.2", the update is reported as done even with a non-zero exit code.
            if (proc.ExitCode == 0 || (after is not null && after != before))
                return (true,
                    "Moteur mis à jour" + (after is not null ? $" (version {after})" : "") + ". Redémarrez RenbeMex pour l'utiliser.",
                    after);

            // Sur un poste administré, l'échec vient souvent d'une règle de l'organisation : on l'indique
            // en clair, avec le code de sortie de l'installateur.
            return (false,
                $"L'installateur s'est arrêté avec le code {proc.ExitCode}. Une règle de votre organisation bloque peut-être la mise à jour : installez le « Runtime Evergreen » depuis microsoft.com/edge/webview2.",
                null);
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // Native error 1223 is ERROR_CANCELLED, raised when the user declines the UAC prompt.
            return (false, "Autorisation refusée : le moteur n'a pas été mis à jour.", null);
        }
        catch (OperationCanceledException)
        {
            // Reached when the 10-minute wait expires. The 3-minute HttpClient timeout throws a
            // TaskCanceledException, which derives from OperationCanceledException, so a slow
            // download also lands here.
            return (false, "La mise à jour prend trop de temps. Réessayez plus tard.", null);
        }
        catch (Exception ex)
        {
            Log.Error("engine-update", ex);
            return (false, "Impossible de télécharger la mise à jour (connexion Internet ?).", null);
        }
        finally
        {
            // Runs on every path, including the early returns. TryDelete swallows errors, so
            // deleting a file that was already deleted is harmless.
            TryDelete(exe);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    // ---- Vérification Authenticode ---------------------------------------

    internal static bool IsSignedByMicrosoft(string path)
    {
        // Both checks must pass: the WinVerifyTrust verdict first, then the publisher name in the
        // signing certificate.
        if (!WinVerifyTrustOk(path))
            return false;
        try
        {
            // CreateFromSignedFile throws on a file without a signature, which ends up as false.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.Subject.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool WinVerifyTrustOk(string path)
    {
        var action = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, ptr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,                 // WTD_UI_NONE
                fdwRevocationChecks = 0,        // pas de contrôle réseau de révocation
                dwUnionChoice = 1,              // WTD_CHOICE_FILE
                pFile = ptr,
                dwStateAction = 0,              // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x00000010,       // WTD_REVOCATION_CHECK_NONE
            };
            var rc = WinVerifyTrust(IntPtr.Zero, action, ref data);
            // Frees the path string that StructureToPtr copied into the buffer.
            Marshal.DestroyStructure<WinTrustFileInfo>(ptr);
            // Only 0 means trusted. Any other code rejects the file.
            return rc == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Frees the buffer on every path, including when marshalling or the call throws.
            Marshal.FreeHGlobal(ptr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>
    /// Field order must match the native WINTRUST_FILE_INFO layout, and cbStruct is set from this
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order must match the native WINTRUST_DATA layout that WinVerifyTrust reads.
    /// </summary>
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
