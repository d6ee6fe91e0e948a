/*
 * Runs a background client that keeps a SignalR connection open to a hub and carries out commands
 * the hub pushes: listing printers, saving files inside one folder, printing raw text or drawn
 * labels, opening a settings page and self-updating. ExecuteAsync gets a persisted token, creating
 * a GUID one on first run, registers every handler on one HubConnection and then starts it. The
 * save and print handlers reply with a SignalRResult under the Result method name. When the
 * connection is lost, SignalR's automatic reconnect tries first; after that, the Closed handler
 * re-enters the same Connect retry loop.
 */
using System.Diagnostics;
using TalreTix.Service.Client.Label.RAW;
using TalreTix.Service.Client.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Serilog;
using System.Text;
using System.Text.Json;
using System.Drawing;
using Domain.Shared;
using static System.Net.Mime.MediaTypeNames;
using System.Drawing.Printing;

namespace TalreTix.Service.Client
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private SignalRCommandService _commandService;
        private string Token { get; set; } = string.Empty;
        private HubConnection _hubConnection;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Read from the environment on every access. It builds both the connection URL and the
        /// settings page URL.
        /// </summary>
        private static string HubUrl => Environment.GetEnvironmentVariable("TALRETIX_HUB_URL") ?? "https://hub.example";
        /// <summary>
        /// Also re-read on each access. SaveFile refuses any target that resolves outside this
        /// folder.
        /// </summary>
        private static string SaveFolder => Environment.GetEnvironmentVariable("TALRETIX_SAVE_FOLDER") ?? Path.GetTempPath();
        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {

            // The body runs once. Connect returns only after a start succeeds, so ExecuteAsync
            // stays pending until then; after that, the registered handlers and the Closed retries
            // keep the client working.
            if (!stoppingToken.IsCancellationRequested)
            {
                Log.Information("Servizio in avvio.");
                Token = CyviVoClientConfigService.LoadToken();
                // A null token means there is no usable config file. A fresh GUID is saved and
                // read back so that Token holds exactly what later runs will load.
                if (Token == null)
                {
                    CyviVoClientConfigService.SaveConfig(Guid.NewGuid().ToString());
                    Token = CyviVoClientConfigService.LoadToken();
                }
                await InitializeSignalR(stoppingToken);
            }
        }

        private async Task InitializeSignalR(CancellationToken stoppingToken)
        {
            Log.Information("Inizialize SignalR");

            // The token travels in the query string to identify this client. Automatic reconnect
            // retries immediately, then after 3 and after 5 seconds; if all three fail, Closed
            // fires and _hubConnection_Closed takes over.
            _hubConnection = new HubConnectionBuilder()
                .WithUrl($"{HubUrl}/localserverhub?token={Token}")
                .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5) })
                .ConfigureLogging(logging =>
                {
                })
                .Build();

            _hubConnection.Closed += _hubConnection_Closed;
            // Each handler is registered under the enum member's ToString, so the hub must invoke
            // methods spelled exactly like the CommandExecuteType names.
            _hubConnection.On<SignalRMessage>(CommandExecuteType.NoConfigurationFound.ToString(), (message) => _hubMessage_NoConfigurationFound(message));
            // Replies under GetPrintersResult with the plain list of names, not a SignalRResult.
            _hubConnection.On<SignalRMessage>(CommandExecuteType.GetPrinters.ToString(), async (message) => { await _hubConnection.SendAsync(CommandExecuteType.GetPrintersResult.ToString(), GetInstalledPrinters()); });
            // On success the update ends the process, so no reply is ever sent.
            _hubConnection.On<SignalRMessage>(CommandExecuteType.UpdateClientByExecutable.ToString(), async (message) => { await this.UpdateClientByExecutable(); });
            _hubConnection.On<SignalRMessage>(CommandExecuteType.SaveFile.ToString(), async (message) =>
            {
                // SaveFile already turns its own failures into a SignalRResult. This catch covers
                // a failure of the first SendAsync itself, after which a second send is attempted.
                try
                {
                    await _hubConnection.SendAsync(CommandExecuteType.Result.ToString(), await this.SaveFile(message));
                }
                catch (Exception ex)
                {
                    await _hubConnection.SendAsync(CommandExecuteType.Result.ToString(), new SignalRResult
                    {
                        IsOk = false,
                        Message = ex.Message
                    });
                }
            });
            _hubConnection.On<SignalRMessage>(CommandExecuteType.PrintRaw.ToString(), async (message) =>
            {
                try
                {
                    // SendRawToPrinter is synchronous, so the job is submitted inside the hub
                    // callback before the reply goes out.
                    await _hubConnection.SendAsync(CommandExecuteType.Result.ToString(), this.SendRawToPrinter(message));
                }
                catch (Exception ex)
                {
                    await _hubConnection.SendAsync(CommandExecuteType.Result.ToString(), new SignalRResult
                    {
                        IsOk = false,
                        Message = ex.Message
                    });
                }
            });
            _hubConnection.On<SignalRMessage>(CommandExecuteType.PrintBrother.ToString(), async (message) =>
            {
                try
                {
                    // Label drawing and Print also run synchronously inside the callback. Send
                    // failures are handled the same way as in the SaveFile handler.
                    await _hubConnection.SendAsync(CommandExecuteType.Result.ToString(), this.SendBrotherLabelToPrinter(message));
                }
                catch (Exception ex)
                {
                    await _hubConnection.SendAsync(CommandExecuteType.Result.ToString(), new SignalRResult
                    {
                        IsOk = false,
                        Message = ex.Message
                    });
                }
            });



            // Every handler is registered before the start, so a command arriving right after the
            // connection opens already has a handler.
            await Connect(stoppingToken);

        }
        /// <summary>
        /// Downloads the installer package and Setup.exe into the temp folder, starts Setup.exe
        /// without a window and ends this process. Any failure before the exit is only written to
        /// the console, and the service keeps running.
        /// </summary>
        private async Task UpdateClientByExecutable()
        {
            try
            {
                await FileDownloadHelpers.Download("TalreTixServiceSetup.msi", Path.GetTempPath()); // await para la descarga asincrónica
                await FileDownloadHelpers.Download("Setup.exe", Path.GetTempPath());
                // Outside Windows, the owner is given read, write and execute permission so the
                // downloaded file can be started.
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(Path.GetTempPath() + @"\" + "Setup.exe", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                // Ejecutar el archivo descargado
                Process proc_SetupDotnet = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = Path.GetTempPath() + @"\" + "Setup.exe",  // Nombre del archivo ejecutable
                        Arguments = "", // Argumentos si son necesarios (vacío en este caso)
                        UseShellExecute = false,  // Configura como false para redirigir la salida
                        RedirectStandardOutput = true,  // Redirige la salida estándar si es necesario
                        CreateNoWindow = true  // No queremos crear una nueva ventana
                    }
                };
                proc_SetupDotnet.Start();
                Console.WriteLine("Eseguibile avviato.");
                // Waits one second after Setup.exe starts, then exits with code 0. Nothing after
                // Environment.Exit runs.
                await Task.Delay(1000);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore durante il download del file: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes msg.Data to msg.PathAndFileName. It refuses null input, targets outside
        /// SaveFolder and folders that do not exist, and every outcome, including exceptions,
        /// becomes a SignalRResult.
        /// </summary>
        public async Task<SignalRResult> SaveFile(SignalRMessage msg)
        {
            try
            {
                if (msg != null && msg.Data != null)
                {
                    // Both paths are made absolute before they are compared. With SaveFolder
                    // /tmp/, the target /tmp/a/b.txt gives a/b.txt and passes, while /etc/x gives
                    // ../etc/x and is refused.
                    string relativePath = Path.GetRelativePath(SaveFolder, msg.PathAndFileName);
                    // A bare .. means the parent folder itself. On Windows, a target on another
                    // drive comes back as an absolute path, which IsPathRooted catches.
                    if (relativePath == ".." || relativePath.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relativePath))
                    {
                        return new SignalRResult { IsOk = false, Message = "Percorso " + msg.PathAndFileName + " fuori dalla cartella " + SaveFolder };
                    }
                    // The folder is not created here, so writes can only go into subfolders that
                    // already exist.
                    if (!Directory.Exists(Path.GetDirectoryName(msg.PathAndFileName)))
                    {
                        return new SignalRResult { IsOk = false, Message = "Cartella " + Path.GetDirectoryName(msg.PathAndFileName) + " non trovata" };
                    }
                    // An existing file is removed and replaced entirely by Data. A zero-length
                    // Data leaves an empty file.
                    if (File.Exists(msg.PathAndFileName))
                    {
                        File.Delete(msg.PathAndFileName);
                    }

                    await File.WriteAllBytesAsync(msg.PathAndFileName, msg.Data);
                    return new SignalRResult { IsOk = true, Message = "File salvato correttamente" };
                }
                else
                {
                    return new SignalRResult { IsOk = false, Message = "Dati non validi" };
                }
            }
            catch (Exception ex)
            {
                return new SignalRResult { IsOk = false, Message = ex.Message };
            }

        }

        /// <summary>
        /// Decodes msg.Data as UTF-8 text and sends it to the named printer through
        /// RawPrinterHelper. The helper's boolean result becomes IsOk.
        /// </summary>
        public SignalRResult SendRawToPrinter(SignalRMessage msg)
        {

            try
            {
                if (msg != null && msg.Data != null)
                {

                    var str = Encoding.UTF8.GetString(msg.Data);
                    // Zero-length Data decodes to an empty string and is refused here, before the
                    // printer name is checked.
                    if (string.IsNullOrEmpty(str))
                    {
                        return new SignalRResult { IsOk = false, Message = "Dati non validi" };
                    }
                    if (string.IsNullOrEmpty(msg.PrinterName))
                    {
                        return new SignalRResult { IsOk = false, Message = "Stampante non valida" };
                    }
                    if (RawPrinterHelper.SendStringToPrinter(msg.PrinterName, str))
                    {
                        return new SignalRResult { IsOk = true, Message = "Stampa inviata correttamente alla stampante " + msg.PrinterName };
                    }
                    else
                    {
                        return new SignalRResult { IsOk = false, Message = "Errpre durante invio file alla stampante " + msg.PrinterName };
                    }
                }
                else
                {
                    return new SignalRResult { IsOk = false, Message = "Dati non validi" };
                }
            }
            catch (Exception ex)
            {
                return new SignalRResult { IsOk = false, Message = ex.Message };
            }

        }

        /// <summary>
        /// Draws the label described by msg.LabelInfos, JSON for LabelInfo, on one page of the
        /// named printer. Data must still be non-null to get past the first check.
        /// </summary>
        public SignalRResult SendBrotherLabelToPrinter(SignalRMessage msg)
        {

            try
            {
                if (msg != null && msg.Data != null)
                {
                    if (string.IsNullOrEmpty(msg.PrinterName))
                    {
                        return new SignalRResult { IsOk = false, Message = "Stampante non valida" };
                    }
                    if (string.IsNullOrEmpty(msg.LabelInfos))
                    {
                        return new SignalRResult { IsOk = false, Message = "Campi etichetta non presenti" };
                    }
                    // Malformed JSON throws here and is reported by the catch below.
                    var infoLabel = JsonConvert.DeserializeObject<LabelInfo>(msg.LabelInfos);
                    using var pd = new PrintDocument();
                    // Imposta la stampante specifica
                    pd.PrinterSettings.PrinterName = msg.PrinterName;


                    // PrintPage runs during pd.Print for each page. HasMorePages is never set, so
                    // exactly one page is printed.
                    pd.PrintPage += (sender, e) =>
                    {
                        // Disegna il testo sulla pagina

                        using Font font = new Font(infoLabel.FontName, infoLabel.FontSize, infoLabel.IsFontBold ? FontStyle.Bold : FontStyle.Regular);
                        Brush brush = Brushes.Black;
                        // Translating and then rotating 90 degrees maps a label point (x, y) to (W
                        // - y, x) on a page of visible width W. For example, (10, 20) on a
                        // 400-wide page is drawn at (380, 10): label X runs down the page and Y
                        // runs leftward from the right edge.
                        if (infoLabel.IsRotate)
                        {
                            SizeF pageSize = e.Graphics.VisibleClipBounds.Size;  // Ottieni la dimensione della pagina
                            e.Graphics.TranslateTransform(pageSize.Width, 0);    // Trasla l'origine all'angolo in alto a destra
                            e.Graphics.RotateTransform(90);  // Ruota il contenuto di 90 gradi


                        }
                        foreach (var pos in infoLabel.LabelInfos)
                        {
                            // An entry with both maximum sizes set is drawn only as an empty box
                            // outline, and its Value is not drawn.
                            if (pos.MaxHeight > 0 && pos.MaxWidth > 0)
                            {
                                e.Graphics.DrawRectangle(
                                Pens.Black,
                                new Rectangle(pos.X, pos.Y, pos.MaxWidth, pos.MaxHeight)
                            );
                            }
                            else
                            {
                                // With only a width limit, the uppercase text is measured wrapped
                                // at MaxWidth and drawn into a rectangle of that measured size.
                                // Long values therefore wrap onto extra lines instead of running
                                // past the limit.
                                if (pos.MaxWidth > 0)
                                {
                                    // Misura la dimensione del testo adattato
                                    SizeF textSize = e.Graphics.MeasureString(pos.Value.ToUpper(), font, pos.MaxWidth);
                                    e.Graphics.DrawString(pos.Value.ToUpper(), font, brush, new RectangleF(new PointF(pos.X, pos.Y), textSize), StringFormat.GenericTypographic);
                                }
                                else
                                {
                                    // With no limits, the uppercase text is drawn from its
                                    // top-left point without wrapping.
                                    e.Graphics.DrawString(pos.Value.ToUpper(), font, brush, new PointF(pos.X, pos.Y));
                                }
                            }

                        }
                    };

                    // Stampa il documento
                    pd.Print();
                    // IsOk here only reflects that Print returned without throwing.
                    return new SignalRResult { IsOk = true, Message = "Stampa inviata correttamente alla stampante " + msg.PrinterName };
                }
                else
                {
                    return new SignalRResult { IsOk = false, Message = "Dati non validi" };
                }
            }
            catch (Exception ex)
            {
                // Exceptions from deserializing or printing, including those thrown inside the
                // page handler during Print, are reported together with the printer name and the
                // exception text.
                return new SignalRResult { IsOk = false, Message = "Errpre durante invio file alla stampante " + msg.PrinterName + " " + ex.Message };
            }

        }

        /// <summary>
        /// Lists installed printer names. On failure it logs to the console and returns whatever
        /// names were collected, possibly none.
        /// </summary>
        public List<string> GetInstalledPrinters()
        {
            var result = new List<string>();
            try
            {
                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    result.Add(printerName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore durante il recupero delle stampanti: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Opens HubUrl, then /settings/, then the message's client token, in the default handler.
        /// For example, token abc gives HubUrl followed by /settings/abc.
        /// </summary>
        private static void _hubMessage_NoConfigurationFound(SignalRMessage msg)
        {
            OpenUrl(HubUrl + "/settings/" + msg.ClientToken);

        }

        /// <summary>
        /// Failures to open the URL are only written to the console, and nothing is reported back
        /// to the hub.
        /// </summary>
        public static void OpenUrl(string url)
        {
            try
            {
                var startInfo = new ProcessStartInfo()
                {
                    FileName = url,
                    UseShellExecute = true // Ensures the URL is opened by the default application
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore durante l'apertura dell'URL: " + ex.Message);
            }
        }


        /// <summary>
        /// Starts the connection and, on failure, waits 5 seconds and calls itself again, so the
        /// returned task completes only after a successful start. Unwrap makes the await follow the
        /// inner retry task rather than finishing as soon as the continuation begins. Cancelling
        /// the token makes Task.Delay throw, which ends the loop.
        /// </summary>
        public async Task Connect(CancellationToken cancellationToken = default)
        {
            await _hubConnection.StartAsync()
                .ContinueWith(async (task) =>
                {
                    // A faulted start is retried. A start that completes without an exception is
                    // left alone.
                    if (task.Exception != null)
                    {
                        Log.Debug("Hub connection exception on connect");
                        await Task.Delay(5000, cancellationToken);
                        await Connect(cancellationToken);
                    }
                }).Unwrap();
        }

        /// <summary>
        /// Runs on every close, including after automatic reconnect gives up. It calls Connect
        /// without a token, so these retries are not stopped by service cancellation.
        /// </summary>
        private async Task _hubConnection_Closed(Exception arg)
        {
            Log.Debug("Hub connection closed");
            await Task.Delay(5000);
            await Connect();
        }

    }
}
