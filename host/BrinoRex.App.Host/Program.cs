using BrinoRex.App.Host;
using BrinoRex.App.Host.Components;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddBrinoRexHost();

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
}

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(BrinoRexHostServiceCollectionExtensions.PageAssemblies);

app.Run();

/// <summary>The web host's entry point.</summary>
public partial class Program;
