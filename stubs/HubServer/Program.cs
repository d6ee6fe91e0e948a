// Stand-in for the hub server that commands the service, for a person to drive (the tests run a hub of their own):
// the hub at /localserverhub; POST /send/{command} sends the JSON body as that command's message
// to every connected client; the clients' answers are printed a line each; the files of
// downloads/ are served at the site's root, in place of the download site.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "downloads"))
});
app.MapHub<LocalServerHub>("/localserverhub");
app.MapPost("/send/{command}", async (string command, JsonElement message, IHubContext<LocalServerHub> hub) =>
{
    await hub.Clients.All.SendAsync(command, message);
    return "sent " + command;
});
app.Run();

public class LocalServerHub : Hub
{
    public override Task OnConnectedAsync()
    {
        Console.WriteLine("Connected " + Context.GetHttpContext().Request.Query["token"]);
        return base.OnConnectedAsync();
    }

    public void GetPrintersResult(JsonElement printers) => Console.WriteLine("GetPrintersResult " + printers.GetRawText());

    public void Result(JsonElement result) => Console.WriteLine("Result " + result.GetRawText());
}
