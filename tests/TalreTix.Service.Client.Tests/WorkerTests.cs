using Domain.Shared;
using Microsoft.Extensions.Logging.Abstractions;
using TalreTix.Service.Client;
using TalreTix.Service.Client.Services;
using Xunit;

namespace TalreTix.Service.Client.Tests
{
    public class WorkerTests
    {
        private readonly Worker _worker = new Worker(NullLogger<Worker>.Instance);

        [Fact]
        public async Task SaveFile_WritesTheData()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            var result = await _worker.SaveFile(new SignalRMessage { PathAndFileName = path, Data = new byte[] { 1, 2, 3 } });
            Assert.True(result.IsOk, result.Message);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task SaveFile_MissingFolderOrNoData_IsAnErrorResult()
        {
            string missingFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "a.txt");
            var result = await _worker.SaveFile(new SignalRMessage { PathAndFileName = missingFolder, Data = new byte[] { 1 } });
            Assert.False(result.IsOk);
            Assert.Contains("non trovata", result.Message);
            Assert.False(File.Exists(missingFolder));

            result = await _worker.SaveFile(new SignalRMessage { PathAndFileName = Path.Combine(Path.GetTempPath(), "a.txt") });
            Assert.Equal("Dati non validi", result.Message);
            Assert.False(result.IsOk);
        }

        [Fact]
        public void SaveConfig_TokenIsWhatLoadTokenReadsBack()
        {
            string token = Guid.NewGuid().ToString();
            CyviVoClientConfigService.SaveConfig(token);
            Assert.Equal(token, CyviVoClientConfigService.LoadToken());
        }
    }
}
