/*
 * Looks for a newer version in a line-based update manifest, asks the user, downloads the package
 * from beside the manifest and checks its SHA-512. It then hands over to a cmd script that
 * replaces the executable once the app has shut down. CheckForUpdatesAsync resolves the manifest
 * URL and waits for the manifest to stop changing. It then runs the prompt and
 * DownloadAndInstallAsync on the UI thread. The version, path and digest are all parsed from the
 * same fetched manifest text. Every failure is logged inside CheckForUpdatesAsync and does not
 * reach its caller.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Text.RegularExpressions;

namespace MitaRix;

public static class UpdaterService
{
    /// <summary>
    /// Pause between repeated manifest fetches. With three checks, the wait before the prompt is at
    /// most about nine seconds plus fetch time.
    /// </summary>
    private static readonly TimeSpan StabilizationDelay = TimeSpan.FromSeconds(3);
    private const int StabilizationMaxChecks = 3;
    private const string PublishedManifestUrl = "https://kiosk-vendor.example/downloads/latest.yml";

    /// <summary>
    /// Any exception, including ones thrown while the UI-thread part runs, is logged by the catch
    /// at the end. The method then returns normally.
    /// </summary>
    public static async Task CheckForUpdatesAsync(Window? owner = null)
    {
        try
        {
            var config = ConfigService.Load();
            // With auto-update off, nothing is fetched.
            if (!config.AutoUpdate) return;

            var latestYmlUrl = ResolveUpdateManifestUrl(config.UpdateUrl);

            // This client and its two-minute timeout serve the first manifest fetch and every
            // stabilization refetch.
            using var client = new HttpClient(new LoggingHttpMessageHandler());
            client.Timeout = TimeSpan.FromMinutes(2);
            var yaml = await client.GetStringAsync(latestYmlUrl);
            var remoteVersion = ParseVersion(yaml);
            // An assembly without a version counts as 1.0.0, the same fallback ParseVersion uses
            // for an unreadable manifest, so such a manifest never counts as newer here.
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

            // When the manifest looks newer, it is fetched again up to three times. A higher
            // version replaces the first one and checking goes on; an equal or lower version, or a
            // failed fetch, stops the loop. Example: current 1.2.0, first fetch 1.3.0, next 1.3.1
            // (adopted), next 1.3.1 again, so the loop stops and 1.3.1 is offered.
            if (remoteVersion > currentVersion)
            {
                for (var check = 0; check < StabilizationMaxChecks; check++)
                {
                    await Task.Delay(StabilizationDelay);

                    string candidateYaml;
                    try
                    {
                        candidateYaml = await client.GetStringAsync(latestYmlUrl);
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    var candidateVersion = ParseVersion(candidateYaml);
                    if (candidateVersion <= remoteVersion)
                    {
                        break;
                    }

                    // The manifest text is replaced together with its version, so the package path
                    // and digest read later belong to the version shown.
                    yaml = candidateYaml;
                    remoteVersion = candidateVersion;
                }
            }

            // remoteVersion only rises in the loop, so this repeats the first comparison and
            // leaves when nothing newer was found.
            if (remoteVersion <= currentVersion)
            {
                return;
            }

                // The dialog and the progress window must be created on the UI thread, because
                // this check may run elsewhere. The lambda's task is awaited too, so its errors
                // reach the catch below.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // Yes is the default button.
                    var result = ShowMessage(owner,
                        $"MitaRix için yeni bir güncelleme mevcut (v{remoteVersion}).\n" +
                        $"Şimdi indirmek ve güncellemek ister misiniz?",
                        "Schooly Güncelleme Mevcut",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information,
                        MessageBoxResult.Yes);

                    if (result == MessageBoxResult.Yes)
                    {
                        await DownloadAndInstallAsync(yaml, remoteVersion, latestYmlUrl, owner);
                    }
                }).Task.Unwrap();
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("update_check_failed", "Güncelleme kontrolü başarısız.", exception: ex);
        }
    }

    /// <summary>
    /// A blank setting, or a configured absolute URL with one particular host and path
    /// (case-insensitive), gives the built-in manifest URL. Any other setting is used as given,
    /// trimmed.
    /// </summary>
    internal static string ResolveUpdateManifestUrl(string? configuredUrl)
    {
        if (string.IsNullOrWhiteSpace(configuredUrl))
        {
            return PublishedManifestUrl;
        }

        if (Uri.TryCreate(configuredUrl, UriKind.Absolute, out var configuredUri)
            && configuredUri.Host.Equals("updates.kiosk-vendor.example", StringComparison.OrdinalIgnoreCase)
            && configuredUri.AbsolutePath.Equals("/kiosk/latest.yml", StringComparison.OrdinalIgnoreCase))
        {
            return PublishedManifestUrl;
        }

        return configuredUrl.Trim();
    }

    /// <summary>
    /// Runs on the UI thread because it creates windows. It either ends by shutting the application
    /// down or, on any failure, logs, tells the user and removes the downloaded file.
    /// </summary>
    private static async Task DownloadAndInstallAsync(string yaml, Version newVersion, string latestYmlUrl, Window? owner)
    {
        var packageFileName = ParsePath(yaml);
        var expectedSha512 = ParseSha512(yaml);
        // The package is resolved next to the manifest. For example, ".../downloads/latest.yml"
        // with path "MitaRix.exe" gives ".../downloads/MitaRix.exe".
        var downloadBaseUrl = latestYmlUrl[..(latestYmlUrl.LastIndexOf('/') + 1)];
        var downloadUrl = downloadBaseUrl + packageFileName;
        // The temp file name includes the version, so a second attempt for the same version
        // overwrites the first.
        var tempExe = Path.Combine(Path.GetTempPath(), $"MitaRix_{newVersion}.exe");
        DownloadProgressWindow? progress = null;

        try
        {
            progress = new DownloadProgressWindow(owner);
            progress.Show();

            using var downloadClient = new HttpClient(new LoggingHttpMessageHandler());
            downloadClient.Timeout = TimeSpan.FromMinutes(10);
            // Reading only the headers first lets the body be streamed to disk in chunks instead
            // of held whole in memory.
            using var response = await downloadClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header the total is 0, and the progress bar is never
            // updated.
            var totalBytes = response.Content.Headers.ContentLength ?? 0L;
            await using (var stream = await response.Content.ReadAsStreamAsync())
            await using (var fileStream = new FileStream(tempExe, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long totalRead = 0;
                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    totalRead += bytesRead;
                    if (totalBytes > 0)
                    {
                        progress.SetProgress(totalRead, totalBytes);
                    }
                }
            }

            // Clearing the reference keeps the catch from closing an already closed window.
            progress.Close();
            progress = null;

            // The hash is taken only after the using block has closed the written file. A manifest
            // with no sha512 line gives an empty digest, so verification fails and the package is
            // not run.
            if (!await UpdateIntegrityVerifier.VerifySha512Async(tempExe, expectedSha512))
            {
                KioskLogger.Error("update_integrity_failed", "İndirilen güncellemenin SHA-512 doğrulaması başarısız.",
                    properties: new { TargetVersion = newVersion.ToString(), DownloadUrl = KioskLogger.SanitizeUrl(downloadUrl) });
                // This goes to the catch below, which logs a second time, shows the message and
                // deletes the package.
                throw new InvalidDataException("Güncelleme paketinin güvenlik doğrulaması başarısız. Paket çalıştırılmadı.");
            }

            // This can throw if no path is available; it happens before the script exists, so the
            // catch handles it like any other failure.
            var currentExe = GetCurrentExePath();
            // The program's own arguments go on the restart, so the till (--canteen-pos) comes back
            // as the till.
            var arguments = string.Concat(Environment.GetCommandLineArgs().Skip(1).Select(a => $" \"{a}\""));
            // A fixed script name means a leftover script from an earlier run is simply
            // overwritten.
            var batchPath = Path.Combine(Path.GetTempPath(), "schooly_update.bat");
            // The copy is retried once a second for up to 15 attempts while this process still
            // holds the executable. Either way the app is relaunched with its arguments, then the
            // temp package and the script itself are deleted.
            // cmd reads the script in its console code page: the first line switches it to UTF-8,
            // which the script is written in (without a byte-order mark, which would break the
            // first line), so paths with Turkish letters are read as they are.
            var batchContent =
                "@echo off\n" +
                "chcp 65001 >nul\n" +
                "echo MitaRix guncelleniyor, lutfen bekleyin...\n" +
                "set RETRIES=0\n" +
                ":copyloop\n" +
                $"copy /Y \"{tempExe}\" \"{currentExe}\" >nul 2>&1\n" +
                "if %errorlevel% equ 0 goto copied\n" +
                "set /a RETRIES+=1\n" +
                "if %RETRIES% geq 15 goto copyfailed\n" +
                "timeout /t 1 /nobreak > nul\n" +
                "goto copyloop\n" +
                ":copied\n" +
                $"start \"\" \"{currentExe}\"{arguments}\n" +
                "goto cleanup\n" +
                ":copyfailed\n" +
                "echo Guncelleme kopyalanamadi, mevcut surum yeniden baslatiliyor.\n" +
                $"start \"\" \"{currentExe}\"{arguments}\n" +
                ":cleanup\n" +
                $"del \"{tempExe}\" 2>nul\n" +
                "del \"%~0\"";
            await File.WriteAllTextAsync(batchPath, batchContent, new UTF8Encoding(false));

            ShowMessage(owner, "MitaRix güncellemesi indirildi!\nUygulama yeniden başlatılıyor.",
                "İndirme Tamamlandı", MessageBoxButton.OK, MessageBoxImage.Information);

            // cmd /C runs the script in a hidden window and exits when it finishes.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/C \"{batchPath}\"")
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
            // Shutting down releases the running executable so the script's copy loop can
            // overwrite it.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            KioskLogger.Error("update_download_failed", "Güncelleme indirilemedi veya kurulamadı.", ex,
                new { TargetVersion = newVersion.ToString(), ManifestUrl = KioskLogger.SanitizeUrl(latestYmlUrl) });
            // A failed download leaves the progress window open; it closes here.
            progress?.Close();
            ShowMessage(owner, $"Schooly güncellemesi indirilemedi:\n{ex.Message}",
                "İndirme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            // The package is removed on every failure path, including a failed hash check; the
            // script path is not touched.
            if (File.Exists(tempExe))
                File.Delete(tempExe);
        }
    }

    /// <summary>
    /// The owner-taking MessageBox overload rejects a null window, so without an owner the box is
    /// shown on its own.
    /// </summary>
    private static MessageBoxResult ShowMessage(Window? owner, string text, string caption,
        MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        return owner is null
            ? MessageBox.Show(text, caption, button, icon, defaultResult)
            : MessageBox.Show(owner, text, caption, button, icon, defaultResult);
    }

    private static string GetCurrentExePath()
    {
        // Environment.ProcessPath is tried first, then the main module's file name.
        return Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Exe yolu alınamadı.");
    }

    private static Version ParseVersion(string yaml)
    {
        // Multiline makes ^ and $ match at line boundaries, so only a line that begins with
        // "version:" counts, and the first one wins. With CRLF text the captured value keeps a
        // trailing carriage return, which Trim removes before parsing.
        var match = Regex.Match(yaml, @"^version:\s*(.+)$", RegexOptions.Multiline);
        if (!match.Success || !Version.TryParse(match.Groups[1].Value.Trim(), out var version))
            return new Version(1, 0, 0);
        return version;
    }

    /// <summary>
    /// Falls back to "MitaRix.exe" when the manifest has no path line.
    /// </summary>
    private static string ParsePath(string yaml)
    {
        // The value is used as written, as a name relative to the manifest's folder.
        var match = Regex.Match(yaml, @"^path:\s*(.+)$", RegexOptions.Multiline);
        if (!match.Success)
            return "MitaRix.exe";
        return match.Groups[1].Value.Trim();
    }

    private static string ParseSha512(string yaml)
    {
        // An empty result makes the integrity check return false, so the package cannot be
        // installed without a digest.
        var match = Regex.Match(yaml, @"^sha512:\s*(.+)$", RegexOptions.Multiline);
        if (!match.Success)
            return string.Empty;
        return match.Groups[1].Value.Trim();
    }
}
