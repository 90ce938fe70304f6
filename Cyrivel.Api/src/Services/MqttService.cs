/*
 * Wraps one MQTT client per service instance. ConnectAsync must succeed before SubscribeAsync or
 * PublishAsync do anything, because those methods and DisconnectAsync quietly do nothing unless
 * the stored client is connected. Messages are published with at-least-once delivery.
 */
using MQTTnet;
using System;
using System.Threading.Tasks;

using T = System.Text.Json;

namespace Cyrivel.Api.Services
{
    public class MqttService : IMqttService
    {
        private IMqttClient mqttClient;

        public async Task<bool> ConnectAsync(string clientId, string brokerAddr, int port)
        {
            try
            {
                var options = new MqttClientOptionsBuilder()
                    .WithClientId(clientId)
                    .WithTcpServer(brokerAddr, port)
                    .Build();

                // Each call replaces the stored client with a newly created one.
                mqttClient = new MqttClientFactory().CreateMqttClient();
                await mqttClient.ConnectAsync(options);

                return mqttClient.IsConnected;
            }
            catch (Exception ex)
            {
                // Failures are written to the console and reported as false rather than thrown.
                Console.WriteLine("Error connecting to MQTT broker: " + ex.Message);
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            // The null-conditional test covers both never having connected and a failed connect.
            if (mqttClient?.IsConnected == true)
            {
                await mqttClient.DisconnectAsync();
            }
        }
        public async Task SubscribeAsync(string topic)
        {
            if (mqttClient?.IsConnected == true)
                await mqttClient.SubscribeAsync(topic);
        }
        public async Task PublishAsync(string topic, string message)
        {
            if (mqttClient?.IsConnected == true)
            {
                var payload = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(message)
                    .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                    .Build();

                await mqttClient.PublishAsync(payload);
            }
        }
    }
}
