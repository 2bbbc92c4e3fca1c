/*
 * Starts the browser-hosted viewer and mounts the App component on the page element whose id is
 * app.
 */
using DtsxViewer;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
await builder.Build().RunAsync();
