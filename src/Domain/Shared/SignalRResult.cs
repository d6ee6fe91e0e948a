/*
 * Answer to a command: a success flag and a message, such as error text.
 */
namespace Domain.Shared
{
    public class SignalRResult
    {
        public bool IsOk { get; set; }
        public string Message { get; set; }
    }
}
