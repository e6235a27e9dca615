// Replacement for the cloud platform's client SDK (outside code, not served): the notification
// channel. The handler opens a channel, connects its websocket, and turns each message
// {"topicName": …, "eventBody": {…}} into NotificationData<T> of the type its topic was subscribed with.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PureCloudPlatform.Client.V2.Client;

namespace PureCloudPlatform.Client.V2.Extensions.Notifications
{
    public interface INotificationData
    {
        string TopicName { get; }
    }

    public class NotificationData<T> : INotificationData
    {
        public string TopicName { get; set; }
        public T EventBody { get; set; }
    }

    public class NotificationHandler
    {
        private class Channel
        {
            public string Id { get; set; }
            public string ConnectUri { get; set; }
        }

        private readonly ApiClient apiClient;
        private readonly Channel channel;
        private readonly Dictionary<string, Type> topics = new Dictionary<string, Type>();

        public delegate void NotificationReceivedHandler(INotificationData notificationData);

        public event NotificationReceivedHandler NotificationReceived;

        public WebSocketSharp.WebSocket WebSocket { get; private set; }

        public NotificationHandler() : this(Configuration.Default.ApiClient) { }

        public NotificationHandler(ApiClient apiClient)
        {
            this.apiClient = apiClient;
            channel = apiClient.CallApi<Channel>("POST", "api/v2/notifications/channels");
            WebSocket = new WebSocketSharp.WebSocket(channel.ConnectUri);
            WebSocket.OnMessage += (sender, e) => OnMessage(e.Data);
            WebSocket.Connect();
        }

        private string SubscriptionsPath
        {
            get { return "api/v2/notifications/channels/" + Uri.EscapeDataString(channel.Id) + "/subscriptions"; }
        }

        public void AddSubscription(string topic, Type eventBodyType)
        {
            apiClient.CallApi<object>("POST", SubscriptionsPath, new[] { new { id = topic } });
            lock (topics) topics[topic] = eventBodyType;
        }

        public void RemoveAllSubscriptions()
        {
            apiClient.CallApi("DELETE", SubscriptionsPath, null, null);
            lock (topics) topics.Clear();
        }

        private void OnMessage(string data)
        {
            Type type;
            INotificationData notification;
            try
            {
                JObject message = JObject.Parse(data);
                string topic = (string)message["topicName"];
                lock (topics)
                {
                    if (topic == null || !topics.TryGetValue(topic, out type))
                    {
                        return;
                    }
                }
                notification = (INotificationData)message.ToObject(typeof(NotificationData<>).MakeGenericType(type));
            }
            catch (JsonException)
            {
                return;
            }
            NotificationReceived?.Invoke(notification);
        }
    }
}
