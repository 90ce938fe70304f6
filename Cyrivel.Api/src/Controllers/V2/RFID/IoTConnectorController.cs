/*
 * Exposes two API-key-protected POST endpoints that send a message to an RFID reader over MQTT.
 * Each looks up the reader by station and reader name, connects the injected MQTT service to that
 * reader's broker host and port, then subscribes, publishes and disconnects in that order.
 * PublishMqtt sends to a topic the caller chooses, while CommandReader sends to the reader's
 * configured control-command topic. Both return a JSON response whose Success flag is set to true
 * only after the publish and disconnect finish.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.RFID
{
    [Route("api/v2/rfid/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = false)]
    public class IoTConnectorController : ControllerBase
    {
        #region Constructor
        const bool IgnoreApi = false;
        /// <summary>
        /// A single injected service instance carries the connection state through the connect,
        /// subscribe, publish and disconnect calls within one request.
        /// </summary>
        readonly IMqttService mqttService;
        public IoTConnectorController(IMqttService mqttService)
        {
            this.mqttService = mqttService;
        }
        #endregion

        #region Zebra FX7500 Device
        #region Reader Control
        #region Control Write
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API command FX reader via MQTT")]
        [Route("PublishMqtt")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [HttpPost]
        public async Task<JsonResult> PublishMqtt(string stationName, string readerName, string topic, string message)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            try
            {
                var reader = StandardHelper.GetRfidReader(stationName, readerName);
                // If no reader is found, nothing is sent and the response goes back without
                // Success being set to true.
                if (reader != null)
                {
                    // The broker comes from the reader's record, not from the request, so only the
                    // topic and message are caller-controlled.
                    var connected = await mqttService.ConnectAsync(reader.ReaderName, reader.MqttBrokerHost, reader.MqttPort);
                    if (connected)
                    {
                        await mqttService.SubscribeAsync(topic);
                        await mqttService.PublishAsync(topic, message);
                        await mqttService.DisconnectAsync();
                        resp.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup or from any MQTT call become a failed response
                // carrying the exception message instead of propagating.
                resp.Success = false;
                resp.Message = ex.Message;
            }
            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "API command FX reader via MQTT")]
        [Route("CommandReader")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [HttpPost]
        public async Task<JsonResult> CommandReader(string stationName , string readerName, string message)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            try
            {
                var reader = StandardHelper.GetRfidReader(stationName, readerName);
                if (reader != null)
                {
                    var connected = await mqttService.ConnectAsync(reader.ReaderName, reader.MqttBrokerHost, reader.MqttPort);
                    if (connected)
                    {
                        // Unlike PublishMqtt, the topic is fixed by the reader's configuration.
                        await mqttService.SubscribeAsync(reader.MqttCtrlCmdTopic);
                        await mqttService.PublishAsync(reader.MqttCtrlCmdTopic, message);
                        await mqttService.DisconnectAsync();
                        resp.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
            }
            return new JsonResult(resp);
        }
        #endregion
        #endregion
        #endregion
    }
}
