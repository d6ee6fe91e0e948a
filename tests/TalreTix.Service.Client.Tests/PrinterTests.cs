using System.Text;
using Domain.Shared;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace TalreTix.Service.Client.Tests
{
    // Needs the queues of stubs/cups/setup.sh
    public class PrinterTests
    {
        private readonly Worker _worker = new Worker(NullLogger<Worker>.Instance);

        public static string[] Jobs(string queue)
        {
            string folder = Path.Combine("/var/tmp/printers", queue);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "job-*") : new string[0];
        }

        public static async Task<byte[]> WaitForNewJob(string queue, string[] before)
        {
            for (int i = 0; i < 100; i++)
            {
                string job = Jobs(queue).Except(before).FirstOrDefault();
                if (job != null)
                {
                    return File.ReadAllBytes(job);
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("No job reached " + queue);
        }

        public static string Label() => JsonConvert.SerializeObject(new LabelInfo
        {
            FontName = "DejaVu Sans",
            FontSize = 10,
            IsFontBold = true,
            LabelInfos = new List<LabelPosition>
            {
                new LabelPosition { X = 10, Y = 10, Value = "Articolo" },
                new LabelPosition { X = 5, Y = 5, MaxWidth = 200, MaxHeight = 80 },
                new LabelPosition { X = 10, Y = 40, MaxWidth = 60, Value = "un testo che va a capo" }
            }
        });

        [Fact]
        public void GetInstalledPrinters_ListsBothQueues()
        {
            Assert.Contains("Zebra", _worker.GetInstalledPrinters());
            Assert.Contains("Brother_QL", _worker.GetInstalledPrinters());
        }

        [Fact]
        public async Task SendRawToPrinter_JobHoldsTheBytesSent()
        {
            byte[] zpl = Encoding.UTF8.GetBytes("^XA^FO50,50^FDPrezzo € 9,90^FS^XZ");
            string[] before = Jobs("Zebra");
            var result = _worker.SendRawToPrinter(new SignalRMessage { PrinterName = "Zebra", Data = zpl });
            Assert.True(result.IsOk, result.Message);
            Assert.Equal(zpl, await WaitForNewJob("Zebra", before));
        }

        [Fact]
        public void SendRawToPrinter_NoPrinterOrUnknownPrinter_IsAnErrorResult()
        {
            var result = _worker.SendRawToPrinter(new SignalRMessage { Data = new byte[] { 65 } });
            Assert.Equal("Stampante non valida", result.Message);

            result = _worker.SendRawToPrinter(new SignalRMessage { PrinterName = "Nessuna", Data = new byte[] { 65 } });
            Assert.False(result.IsOk);
            Assert.Contains("Nessuna", result.Message);
        }

        [Fact]
        public async Task SendBrotherLabelToPrinter_SendsAPostScriptJob()
        {
            string[] before = Jobs("Brother_QL");
            var result = _worker.SendBrotherLabelToPrinter(new SignalRMessage { PrinterName = "Brother_QL", Data = new byte[0], LabelInfos = Label() });
            Assert.True(result.IsOk, result.Message);
            Assert.StartsWith("%!PS", Encoding.ASCII.GetString(await WaitForNewJob("Brother_QL", before)));
        }

        [Fact]
        public void SendBrotherLabelToPrinter_NoPrinterOrNoLabelInfos_IsAnErrorResult()
        {
            var result = _worker.SendBrotherLabelToPrinter(new SignalRMessage { Data = new byte[0], LabelInfos = Label() });
            Assert.Equal("Stampante non valida", result.Message);

            result = _worker.SendBrotherLabelToPrinter(new SignalRMessage { PrinterName = "Brother_QL", Data = new byte[0] });
            Assert.False(result.IsOk);
            Assert.Equal("Campi etichetta non presenti", result.Message);
        }
    }
}
