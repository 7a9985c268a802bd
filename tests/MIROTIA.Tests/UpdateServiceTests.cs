using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MIROTIA.Services.Updates;

namespace MIROTIA.Tests;

[Collection("Sandbox")]
public class UpdateServiceTests
{
    [Fact]
    public async Task UpdateCheckReportsTheNewerVersionOfTheSitesManifest()
    {
        // HOME is the sandbox, so the Root store written here is the test's own, never the user's.
        using var sandbox = new Sandbox();
        var site = Directory.CreateDirectory(sandbox.File("site")).FullName;
        File.WriteAllText(Path.Combine(site, "version.json"), """{"latestVersion":"99.1.0"}""");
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
