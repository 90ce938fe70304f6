using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Server-sent events of a warehouse. A client keeps one response stream open per warehouse
    /// (the API's event route hands the stream here); the logics then write each event to every
    /// stream open for that warehouse, in the text/event-stream form ("event: name", "data: json",
    /// blank line). A stream that can no longer be written is dropped.
    /// </summary>
    public static class ServerSentEventHelper
    {
        private class Subscriber
        {
            public int WarehouseId;
            public Stream Body;
            public SemaphoreSlim WriteLock = new SemaphoreSlim(1, 1);
        }

        private static readonly ConcurrentDictionary<Guid, Subscriber> Subscribers = new ConcurrentDictionary<Guid, Subscriber>();

        /// <summary>
        /// Keeps the stream registered for the warehouse until the client goes away (the token is
        /// cancelled).
        /// </summary>
        public static async Task SubscribeAsync(int warehouseId, Stream body, CancellationToken cancellationToken)
        {
            Guid id = Guid.NewGuid();
            Subscribers[id] = new Subscriber { WarehouseId = warehouseId, Body = body };
            try
            {
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                Subscribers.TryRemove(id, out _);
            }
        }

        /// <summary>Writes the event to every stream open for the warehouse.</summary>
        public static async Task SendAsync(int warehouseId, string eventName, object data)
        {
            byte[] message = Encoding.UTF8.GetBytes("event: " + eventName + "\ndata: " + JsonConvert.SerializeObject(data) + "\n\n");
            foreach (var subscriber in Subscribers.Where(x => x.Value.WarehouseId == warehouseId).ToList())
            {
                await subscriber.Value.WriteLock.WaitAsync();
                try
                {
                    await subscriber.Value.Body.WriteAsync(message, 0, message.Length);
                    await subscriber.Value.Body.FlushAsync();
                }
                catch (Exception ex)
                {
                    Subscribers.TryRemove(subscriber.Key, out _);
                    Log.Warning(ex, "Event {Event} of warehouse {WarehouseId} could not be written; the stream is dropped", eventName, warehouseId);
                }
                finally
                {
                    subscriber.Value.WriteLock.Release();
                }
            }
        }
    }
}
