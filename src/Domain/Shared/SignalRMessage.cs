/*
 * Payload of a hub command: client token, printer, file path, raw bytes and the label layout as a
 * JSON string.
 */
namespace Domain.Shared
{
    public class SignalRMessage
    {
        public string ClientToken { get; set; }
        public string PrinterName { get; set; }
        public string PathAndFileName { get; set; }
        public byte[] Data { get; set; }
        public string LabelInfos { get; set; }
    }
}
