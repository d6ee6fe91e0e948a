/*
 * Runs each command end to end. HubFixture starts a SignalR hub on a free loopback port with a
 * download route, points the service at it through environment variables and saves a token. It
 * then builds and starts the service host as the program does and waits for its connection.
 * TestHub puts each connection token and each client answer into static unbounded channels. Tests
 * send a command to all clients, read the next answer with a 30-second limit and check the answer
 * or its effect: a job file, a saved file or an opened URL. Answers are read in arrival order, so
 * correct pairing relies on xUnit running one test of a class at a time.
 */
using System.Text;
using System.Threading.Channels;
using Domain.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TalreTix.Service.Client.Services;
using Xunit;

namespace TalreTix.Service.Client.Tests
{
    public class TestHub : Hub
    {
        /// <summary>
        /// Static because SignalR creates a new hub instance per call. This lets every instance
        /// feed the same channels that the fixture and tests read.
        /// </summary>
        public static readonly Channel<string> Tokens = Channel.CreateUnbounded<string>();
        public static readonly Channel<object> Answers = Channel.CreateUnbounded<object>();

        public override Task OnConnectedAsync()
        {
            // The client's token comes from the connection's query string and becomes the
            // fixture's ConnectedToken.
            Tokens.Writer.TryWrite(Context.GetHttpContext().Request.Query["token"]);
            return base.OnConnectedAsync();
        }

        /// <summary>
        /// Method names match the answer names the client invokes. Answers are stored as object and
        /// cast back in Answer&lt;T&gt;.
        /// </summary>
        public void GetPrintersResult(List<string> printers) => Answers.Writer.TryWrite(printers);

        public void Result(SignalRResult result) => Answers.Writer.TryWrite(result);
    }

    // A hub on 127.0.0.1 with a download site, and the service started as the program starts it
    public class HubFixture : IAsyncLifetime
    {
        public WebApplication Hub { get; private set; }
        public IHost Service { get; private set; }
        public string Url { get; private set; }
        public string Token { get; } = Guid.NewGuid().ToString();
        public string ConnectedToken { get; private set; }

        public async Task InitializeAsync()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Services.AddSignalR();
            Hub = builder.Build();
            // Port 0 lets the operating system pick a free port. After StartAsync, Urls holds the
            // address actually bound.
            Hub.Urls.Add("http://127.0.0.1:0");
            Hub.MapHub<TestHub>("/localserverhub");
            // Returns "contenuto di " plus the requested name as text, which the Download test
            // expects as the file content.
            Hub.MapGet("/downloads/{name}", (string name) => "contenuto di " + name);
            await Hub.StartAsync();
            Url = Hub.Urls.First();
            // Both variables are set before the service host is built and started, so they are in
            // place when it reads them.
            Environment.SetEnvironmentVariable("TALRETIX_HUB_URL", Url);
            Environment.SetEnvironmentVariable("TALRETIX_DOWNLOAD_URL", Url + "/downloads/");

            // Saved before the service starts, and compared later with the token the hub receives.
            CyviVoClientConfigService.SaveConfig(Token);
            Service = Program.CreateHostBuilder(new string[0]).Build();
            await Service.StartAsync();
            // If no connection arrives within 30 seconds, ReadAsync throws
            // OperationCanceledException and fixture setup fails.
            ConnectedToken = await TestHub.Tokens.Reader.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        }

        public async Task DisposeAsync()
        {
            // The service stops first, so its connection closes while the hub is still running.
            await Service.StopAsync();
            await Hub.StopAsync();
        }
    }

    // Each command sent through the hub, its answer read at the hub; needs the queues of stubs/cups/setup.sh
    public class HubTests : IClassFixture<HubFixture>
    {
        private readonly HubFixture _fixture;

        public HubTests(HubFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The enum member's name is the method name sent, so PrintRaw arrives as "PrintRaw".
        /// </summary>
        private Task Send(CommandExecuteType command, SignalRMessage message) =>
            _fixture.Hub.Services.GetRequiredService<IHubContext<TestHub>>().Clients.All.SendAsync(command.ToString(), message);

        /// <summary>
        /// Takes the next answer in the shared channel. A cast to the wrong type, such as a Result
        /// when a list is expected, throws InvalidCastException.
        /// </summary>
        private static async Task<T> Answer<T>() =>
            (T)await TestHub.Answers.Reader.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals, about 10 seconds. It returns the first
        /// non-null value and otherwise throws TimeoutException.
        /// </summary>
        private static async Task<T> WaitFor<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 100; i++)
            {
                T found = probe();
                if (found != null)
                {
                    return found;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException();
        }

        // The stand-in device writes each job to /var/tmp/printers/<queue>/job-<id>
        private async Task<byte[]> PrintAndWaitForJob(CommandExecuteType command, SignalRMessage message)
        {
            // CreateDirectory also returns an existing folder. The snapshot of existing jobs keeps
            // jobs from earlier tests out of the comparison.
            string folder = Directory.CreateDirectory(Path.Combine("/var/tmp/printers", message.PrinterName)).FullName;
            string[] before = Directory.GetFiles(folder, "job-*");
            await Send(command, message);
            var result = await Answer<SignalRResult>();
            Assert.True(result.IsOk, result.Message);
            // The answer is checked before waiting. Except(before) then yields the first job file
            // that appeared after the send.
            return File.ReadAllBytes(await WaitFor(() => Directory.GetFiles(folder, "job-*").Except(before).FirstOrDefault()));
        }

        [Fact]
        public void Connection_CarriesTheTokenOfConfigJson()
        {
            Assert.Equal(_fixture.Token, _fixture.ConnectedToken);
        }

        [Fact]
        public async Task GetPrinters_AnswersBothQueues()
        {
            await Send(CommandExecuteType.GetPrinters, new SignalRMessage());
            var printers = await Answer<List<string>>();
            Assert.Contains("Zebra", printers);
            Assert.Contains("Brother_QL", printers);
        }

        [Fact]
        public async Task SaveFile_WritesTheData()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            await Send(CommandExecuteType.SaveFile, new SignalRMessage { PathAndFileName = path, Data = new byte[] { 1, 2, 3 } });
            var result = await Answer<SignalRResult>();
            Assert.True(result.IsOk, result.Message);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task PrintRaw_JobHoldsTheBytesSent()
        {
            // The euro sign makes byte and character counts differ, so this checks that non-ASCII
            // text arrives byte for byte.
            byte[] zpl = Encoding.UTF8.GetBytes("^XA^FO50,50^FDPrezzo € 9,90^FS^XZ");
            var message = new SignalRMessage { PrinterName = "Zebra", Data = zpl };
            Assert.Equal(zpl, await PrintAndWaitForJob(CommandExecuteType.PrintRaw, message));
        }

        [Fact]
        public async Task PrintBrother_SendsAPostScriptJob()
        {
            // a text, a box and a text wrapped to MaxWidth
            string label = "{\"FontName\":\"DejaVu Sans\",\"FontSize\":10,\"IsFontBold\":true,\"LabelInfos\":[{\"X\":10,\"Y\":10,\"Value\":\"Articolo\"},"
                + "{\"X\":5,\"Y\":5,\"MaxWidth\":200,\"MaxHeight\":80},{\"X\":10,\"Y\":40,\"MaxWidth\":60,\"Value\":\"un testo che va a capo\"}]}";
            var message = new SignalRMessage { PrinterName = "Brother_QL", Data = new byte[0], LabelInfos = label };
            byte[] job = await PrintAndWaitForJob(CommandExecuteType.PrintBrother, message);
            // Only the PostScript header at the start of the job is checked, not the drawn
            // content.
            Assert.StartsWith("%!PS", Encoding.ASCII.GetString(job));
        }

        [Fact]
        public async Task NoConfigurationFound_OpensTheSettingsPage()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string opened = Path.Combine(folder, "opened");
            string xdgOpen = Path.Combine(folder, "xdg-open");
            // The script writes its first argument to a temporary file and then renames it, so the
            // probe never reads a half-written file.
            File.WriteAllText(xdgOpen, "#!/bin/sh\necho \"$1\" > " + opened + ".tmp && mv " + opened + ".tmp " + opened + "\n");
            File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Putting the folder first in PATH makes this xdg-open win the lookup. The change
            // applies to the whole test process from here on.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));

            await Send(CommandExecuteType.NoConfigurationFound, new SignalRMessage { ClientToken = _fixture.Token });
            string url = await WaitFor(() => File.Exists(opened) ? File.ReadAllText(opened).Trim() : null);
            Assert.Equal(_fixture.Url + "/settings/" + _fixture.Token, url);
        }

        [Fact]
        public async Task Download_FetchesTheFileFromTheDownloadSite()
        {
            string folder = Directory.CreateTempSubdirectory().FullName + "/";
            await FileDownloadHelpers.Download("Setup.exe", folder);
            Assert.Equal("contenuto di Setup.exe", File.ReadAllText(folder + @"\" + "Setup.exe"));
        }
    }
}
