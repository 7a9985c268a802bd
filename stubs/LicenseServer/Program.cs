// STAND-IN for the MIROTIA licence server, for runs and tests off the real service. A minimal API on
// 127.0.0.1 (port 5000, or --port N; 0 picks a free one) with the three routes LicenseService posts
// to. It always refuses: ok false, status REFUSED (not BLOCKED, so the trial is not revoked) and an
// error text, never a certificate; the program therefore keeps its local 30-day trial.
var app = WebApplication.Create(args);

IResult Refuse() => Results.Json(
    new { ok = false, status = "REFUSED", error = "This license server stand-in issues no licenses." },
    statusCode: StatusCodes.Status403Forbidden);

app.MapPost("/api/trial/start", Refuse);
app.MapPost("/api/license/validate", Refuse);
app.MapPost("/api/license/verify", Refuse);

// Run(url) replaces any configured address, so the server stays on loopback.
app.Run($"http://127.0.0.1:{app.Configuration["port"] ?? "5000"}");
