using System.Net.Http;
using System.Threading.Tasks;
using System;
using System.IO;
using TalreTix.Service.Client.Label.RAW;
using Domain.Shared;

namespace TalreTix.Service.Client.Services
{
    public static class FileDownloadHelpers
    {

        internal static async Task Download(string executableName, string path)
        {
            // Crea un'istanza di HttpClient
            using (HttpClient client = new HttpClient())
            {
                // L'URL del file da scaricare
                string url = (Environment.GetEnvironmentVariable("TALRETIX_DOWNLOAD_URL") ?? "https://downloads.example/") + executableName;

                // Effettua la richiesta GET per scaricare il file
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    // Ottieni il contenuto della risposta come flusso di dati
                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                    // Apri un FileStream per salvare il file localmente
                    using (FileStream fileStream = new FileStream(path + @"\" + executableName, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        await contentStream.CopyToAsync(fileStream);
                    }
                }
            }
        }
    }
}
