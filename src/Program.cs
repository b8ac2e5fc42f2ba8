/*
 * WebAssembly entry point. It mounts App on #app and HeadOutlet after head, registers an
 * HttpClient rooted at the host address, shared frontend services, session and media clients, a
 * JS-backed clipboard and AntDesign, then runs the host.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using ParticipantFrontend;
using TextCopy;
using SharedFrontend.Utilities;
using ParticipantFrontend.Clients;
using SharedFrontend.Extensions;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// Configure API Clients
builder.Services.AddScoped(sp => new HttpClient()
{
    BaseAddress = new Uri(builder.HostEnvironment.BaseAddress)
});

builder.Services.AddSharedFrontend(builder.Configuration);
builder.Services.AddSingleton<ISessionClient,SessionClient>();
builder.Services.AddSingleton<IMediaClient,MediaClient>();
// The clipboard is built on the JS runtime, so copying goes through the browser.
builder.Services.AddSingleton<IClipboard>(provider => new CustomBlazorClipboard(provider.GetRequiredService<IJSRuntime>()));
builder.Services.AddAntDesign();

var host = builder.Build();
await host.RunAsync();
