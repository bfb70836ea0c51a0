/*
 * The shell's parts that need no window: config save and load, the sanitising logger, the page's
 * SQLite host object and the update checks (manifest address, package digest, manifest fetch
 * through the logging handler).
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace MitaRix.Tests;

public class ShellTests
{
    [Fact]
    public void Config_SavedSchoolLoadsBackWithItsEffectiveUrl()
    {
        ConfigService.Save(new AppConfig { Subdomain = "ornek-koleji", AllowDevTools = true });
        ConfigService.ClearCache();
        var bySubdomain = ConfigService.Load();
        Assert.Equal("https://ornek-koleji.kiosk-vendor.example", bySubdomain.EffectiveUrl);
        Assert.Equal("ornek-koleji", bySubdomain.EffectiveDisplayTitle);
        Assert.True(bySubdomain.AllowDevTools);

        bySubdomain.CustomUrl = " https://portal.okul.example/giris ";
        ConfigService.Save(bySubdomain);
        ConfigService.ClearCache();
        var byCustomUrl = ConfigService.Load();
        Assert.Equal("https://portal.okul.example/giris", byCustomUrl.EffectiveUrl);
        Assert.Equal("portal.okul.example", byCustomUrl.EffectiveDisplayTitle);
    }

    [Fact]
    public void Config_UnreadableFileGivesDefaults()
    {
        File.WriteAllText(ConfigService.GetConfigPath(), "{ bozuk");
        ConfigService.ClearCache();

        var config = ConfigService.Load();

        Assert.Equal("", config.Subdomain);
        Assert.True(config.AllowDomainSettings);
        Assert.True(config.AutoUpdate);
    }

    [Fact]
    public void Logger_WarningMasksTokensInUrlPropertiesAndException()
    {
        const string jwt = "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJrYXNpeWVyIn0.c2lnbmF0dXJlLXBhcnQ";
        KioskLogger.Warning("test_masking", "İstek başarısız: https://okul.example/api?access_token=gizli123&x=1",
            new { url = "https://okul.example/cb?password=parola9", header = "Bearer " + jwt },
            new InvalidOperationException("Sunucu yanıtı: token " + jwt),
            correlationId: "c-1");

        var line = Directory.GetFiles(KioskLogger.LogFolder).SelectMany(File.ReadAllLines)
            .Single(l => l.Contains("\"test_masking\""));
        using var entry = JsonDocument.Parse(line);
        Assert.Equal("Warning", entry.RootElement.GetProperty("level").GetString());
        Assert.Equal("c-1", entry.RootElement.GetProperty("correlationId").GetString());
        Assert.Contains("access_token=[redacted]&x=1", line);
        Assert.Contains("password=[redacted]", line);
        Assert.Contains("Bearer [redacted]", line);
        Assert.Contains("InvalidOperationException", entry.RootElement.GetProperty("exception").GetString());
        Assert.DoesNotContain("gizli123", line);
        Assert.DoesNotContain("parola9", line);
        Assert.DoesNotContain("c2lnbmF0dXJlLXBhcnQ", line);
        Assert.Equal("a?token=[redacted]", KioskLogger.SanitizeText("a?token=abcdef" + new string('x', 50), 18));
    }

    [Fact]
    public void SqliteBridge_RunsStatementsAndQueriesWithBoundParameters()
    {
        var bridge = new SqliteBridge(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        bridge.Execute("CREATE TABLE notes (id INTEGER PRIMARY KEY, body TEXT)");

        var inserted = bridge.Execute("INSERT INTO notes (body) VALUES ($body), (@other)",
            "{\"$body\": \"x'); DROP TABLE notes; --\", \"other\": \"ikinci\"}");
        var rows = JsonDocument.Parse(bridge.Query("SELECT id, body FROM notes WHERE id >= :min ORDER BY id", "{\"min\": 1}")).RootElement;

        Assert.Equal(2, inserted);
        Assert.Equal(2, rows.GetArrayLength());
        Assert.Equal("x'); DROP TABLE notes; --", rows[0].GetProperty("body").GetString());
        Assert.Equal(2, rows[1].GetProperty("id").GetInt64());
        Assert.ThrowsAny<Exception>(() => bridge.Execute("INSERT INTO missing_table VALUES (1)"));
    }

    [Fact]
    public async Task UpdateVerifier_AcceptsOnlyTheMatchingSha512()
    {
        var path = Path.GetTempFileName();
        await File.WriteAllBytesAsync(path, "paket içeriği"u8.ToArray());
        var digest = Convert.ToBase64String(SHA512.HashData(await File.ReadAllBytesAsync(path)));

        Assert.True(await UpdateIntegrityVerifier.VerifySha512Async(path, digest));
        Assert.False(await UpdateIntegrityVerifier.VerifySha512Async(path, Convert.ToBase64String(new byte[64])));
        Assert.False(await UpdateIntegrityVerifier.VerifySha512Async(path, Convert.ToBase64String(SHA256.HashData(new byte[1]))));
        Assert.False(await UpdateIntegrityVerifier.VerifySha512Async(path, "not base64!"));
        Assert.False(await UpdateIntegrityVerifier.VerifySha512Async(path, " "));
    }

    [Theory]
    [InlineData(null, "https://kiosk-vendor.example/downloads/latest.yml")]
    [InlineData("  ", "https://kiosk-vendor.example/downloads/latest.yml")]
    [InlineData("https://updates.kiosk-vendor.example/kiosk/latest.yml", "https://kiosk-vendor.example/downloads/latest.yml")]
    [InlineData(" http://127.0.0.1:5080/downloads/latest.yml ", "http://127.0.0.1:5080/downloads/latest.yml")]
    public void UpdateManifestUrl_MapsBlankAndLegacyToPublishedAndKeepsOthers(string? configured, string expected)
    {
        Assert.Equal(expected, UpdaterService.ResolveUpdateManifestUrl(configured));
    }
}

public class UpdateSiteTests : StubServerTest
{
    private static readonly string PackageFile = Path.GetTempFileName();

    protected override string[] StubArgs => ["--Stub:UpdatePackage", PackageFile, "--Stub:UpdateVersion", "9.0.0"];

    [Fact]
    public async Task UpdateCheck_FetchesTheManifestThroughTheLoggingHandler_AndThePackageMatchesItsDigest()
    {
        await File.WriteAllTextAsync(PackageFile, "yeni sürümün exe dosyası");
        ConfigService.Save(new AppConfig { UpdateUrl = BaseUrl + "/downloads/latest.yml" });
        var manifestUrl = UpdaterService.ResolveUpdateManifestUrl(ConfigService.Load().UpdateUrl);
        using var client = new HttpClient(new LoggingHttpMessageHandler());

        var manifest = (await client.GetStringAsync(manifestUrl)).Split('\n').Select(l => l.Split(": ", 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1].Trim());
        var package = Path.GetTempFileName();
        await File.WriteAllBytesAsync(package, await client.GetByteArrayAsync(manifestUrl[..(manifestUrl.LastIndexOf('/') + 1)] + manifest["path"]));

        Assert.True(Version.Parse(manifest["version"]) > typeof(UpdaterService).Assembly.GetName().Version);
        Assert.Equal(Path.GetFileName(PackageFile), manifest["path"]);
        Assert.Equal("yeni sürümün exe dosyası", await File.ReadAllTextAsync(package));
        Assert.True(await UpdateIntegrityVerifier.VerifySha512Async(package, manifest["sha512"]));
        var log = string.Join("\n", Directory.GetFiles(KioskLogger.LogFolder).SelectMany(File.ReadAllLines));
        Assert.Contains("latest.yml", log);
        Assert.Contains("\"statusCode\":200", log.Replace(" ", ""));
    }
}
