/*
 * Names of hub commands and answers; tests send each member's name as the SignalR method name.
 */
namespace Domain.Shared
{
    public enum CommandExecuteType
    {
        NoConfigurationFound,
        GetPrinters,
        GetPrintersResult,
        UpdateClientByExecutable,
        SaveFile,
        PrintRaw,
        PrintBrother,
        Result
    }
}
