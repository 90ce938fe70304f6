/*
 * Declares an async MQTT client that connects by client id, broker address and port, disconnects,
 * subscribes and publishes text.
 */
using System.Threading.Tasks;

namespace Cyrivel.Api.Services
{
    public interface IMqttService
    {
        Task<bool> ConnectAsync(string clientId, string brokerAddr, int port);
        Task DisconnectAsync();
        Task SubscribeAsync(string topic);
        Task PublishAsync(string topic, string message);
    }
}
