/*
 * An empty class with no fields, properties or methods.
 */
namespace TalreTix.Service.Client.Services
{
    public class SignalRCommandService
    {
    }
}
