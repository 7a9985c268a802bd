// STAND-IN for the MIROTIA update website, for runs and tests off the real site. Serves the files of
// a folder (version.json and an installer) over HTTPS on 127.0.0.1, with a given certificate:
//   dotnet UpdateSite.dll --root DIR --cert FILE.pfx [--password PW] [--port N]  (0 picks a free port)
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var cert = X509CertificateLoader.LoadPkcs12FromFile(config["cert"]!, config["password"]);
builder.WebHost.ConfigureKestrel(k =>
    k.Listen(IPAddress.Loopback, int.Parse(config["port"] ?? "5443"), o => o.UseHttps(cert)));

var app = builder.Build();
// Installers have no registered content type, so unknown types are served too.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(config["root"]!)),
    ServeUnknownFileTypes = true
});
app.Run();
