// Stand-in for the remote servers the program calls (the auth server, the data server and the
// cloud drives): one small ASP.NET Core program on loopback. Each endpoint file says at its top
// what it stands in for.
using BrinoRex.StubServer;

var app = StubServerApp.Build(args);
app.Run();

/// <summary>The stub server's entry point.</summary>
public partial class Program;
