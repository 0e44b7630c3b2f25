// Stand-in for the remote servers the program calls (auth server, data server, cloud drives):
// one small ASP.NET Core program on loopback. Each endpoint file says what it stands in for.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

app.Run();

/// <summary>The stub server's entry point.</summary>
public partial class Program;
