/*
 * Calls Worker's command methods directly with a no-op logger, with no hub or printer queue
 * involved. Each test runs several invalid inputs through one shared Worker instance. It checks
 * that each one yields a failed result with the expected message.
 */
using Domain.Shared;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace TalreTix.Service.Client.Tests
{
    // The error results of the commands; HubTests runs each command through the hub
    public class WorkerTests
    {
        private readonly Worker _worker = new Worker(NullLogger<Worker>.Instance);

        [Fact]
        public async Task SaveFile_OutsideTheFolderMissingFolderOrNoData_IsAnErrorResult()
        {
            // the save folder is the temp folder when TALRETIX_SAVE_FOLDER is unset
            string outside = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetTempPath())), Guid.NewGuid() + ".txt");
            var result = await _worker.SaveFile(new SignalRMessage { PathAndFileName = outside, Data = new byte[] { 1 } });
            Assert.False(result.IsOk);
            Assert.Contains("fuori dalla cartella", result.Message);
            // Beyond the error result, no file may have been written outside the folder.
            Assert.False(File.Exists(outside));

            // The path lies inside the allowed folder, but its random subfolder does not exist.
            string missingFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "a.txt");
            result = await _worker.SaveFile(new SignalRMessage { PathAndFileName = missingFolder, Data = new byte[] { 1 } });
            Assert.False(result.IsOk);
            Assert.Contains("non trovata", result.Message);
            Assert.False(File.Exists(missingFolder));

            // Data is left null while the path is valid, so only the data check can fail.
            result = await _worker.SaveFile(new SignalRMessage { PathAndFileName = Path.Combine(Path.GetTempPath(), "a.txt") });
            Assert.Equal("Dati non validi", result.Message);
            Assert.False(result.IsOk);
        }

        [Fact]
        public void SendRawToPrinter_NoPrinterOrUnknownPrinter_IsAnErrorResult()
        {
            // PrinterName is null, so the printer check fails.
            var result = _worker.SendRawToPrinter(new SignalRMessage { Data = new byte[] { 65 } });
            Assert.Equal("Stampante non valida", result.Message);

            // A name with no matching printer must fail, and the message must include that name.
            result = _worker.SendRawToPrinter(new SignalRMessage { PrinterName = "Nessuna", Data = new byte[] { 65 } });
            Assert.False(result.IsOk);
            Assert.Contains("Nessuna", result.Message);
        }

        [Fact]
        public void SendBrotherLabelToPrinter_NoPrinterOrNoLabelInfos_IsAnErrorResult()
        {
            // LabelInfos is set, so only the missing printer is wrong.
            var result = _worker.SendBrotherLabelToPrinter(new SignalRMessage { Data = new byte[0], LabelInfos = "{}" });
            Assert.Equal("Stampante non valida", result.Message);

            // The printer is named but LabelInfos is null, so the label-field check must fail.
            result = _worker.SendBrotherLabelToPrinter(new SignalRMessage { PrinterName = "Brother_QL", Data = new byte[0] });
            Assert.False(result.IsOk);
            Assert.Equal("Campi etichetta non presenti", result.Message);
        }
    }
}
