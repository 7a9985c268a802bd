using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MIROTIA.Services.Updates;

namespace MIROTIA.Tests;

[Collection("Sandbox")]
public class UpdateServiceTests
{
    [Fact]
    public async Task UpdateSiteGivesTheNewerVersionAndOnlyVerifiedDownloads()
    {
        // HOME is the sandbox, so the Root store written here is the test's own, never the user's.
        using var sandbox = new Sandbox();
        var site = Directory.CreateDirectory(sandbox.File("site")).FullName;
        File.WriteAllText(Path.Combine(site, "version.json"), """{"latestVersion":"99.1.0"}""");
        var installer = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(Path.Combine(site, "setup.exe"), installer);
        File.WriteAllBytes(Path.Combine(site, "tiny.exe"), new byte[1000]);
        using var cert = SelfSignedCertificate();
        File.WriteAllBytes(sandbox.File("site.pfx"), cert.Export(X509ContentType.Pfx));
        using var server = new StubServer("UpdateSite", "--root", site, "--cert", sandbox.File("site.pfx"));

        using var trusted = X509CertificateLoader.LoadCertificate(cert.RawData);
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(trusted);
        try
        {
            var result = await new WebsiteUpdateService().CheckForUpdateAsync(server.Url + "/version.json");

            Assert.False(result.CheckFailed, result.ErrorMessage);
            Assert.True(result.IsUpdateAvailable);
            Assert.Equal("99.1.0", result.LatestVersion);

            var updater = new WebsiteUpdateService();
            var downloaded = await updater.DownloadUpdateAsync(server.Url + "/setup.exe", Convert.ToHexString(SHA256.HashData(installer)));
            Assert.True(downloaded.Success, downloaded.Message);
            Assert.Equal(installer, File.ReadAllBytes(downloaded.InstallerPath!));

            var tampered = await updater.DownloadUpdateAsync(server.Url + "/setup.exe", new string('0', 64));
            Assert.Equal((false, "Update package hash verification failed."), (tampered.Success, tampered.Message));
            Assert.False(File.Exists(downloaded.InstallerPath));

            var tiny = await updater.DownloadUpdateAsync(server.Url + "/tiny.exe");
            Assert.Equal((false, "Downloaded file was too small."), (tiny.Success, tiny.Message));
        }
        finally
        {
            root.Remove(trusted);
        }
    }

    private static X509Certificate2 SelfSignedCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=MIROTIA update site test", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
}
