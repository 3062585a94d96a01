// Stand-in for the M2Mqtt library (not served by any registry here): the synchronous MqttClient
// members that src/ calls, written from those callers and handing on to the served MQTTnet client.
using System.Buffers;
using MQTTnet;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        // Raised on a worker thread, so a handler may itself call Publish and wait for its answer.
        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        private readonly string _brokerHostName;
        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();

        public MqttClient(string brokerHostName)
        {
            _brokerHostName = brokerHostName;
            _client.ApplicationMessageReceivedAsync += e =>
            {
                byte[] message = e.ApplicationMessage.Payload.ToArray();
                Task.Run(() => MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(message)));
                return Task.CompletedTask;
            };
        }

        public bool IsConnected => _client.IsConnected;

        // Throws when the broker can't be reached or refuses the connection.
        public byte Connect(string clientId, string username, string password, bool willRetain, byte willQosLevel,
            bool willFlag, string willTopic, string willMessage, bool cleanSession, ushort keepAlivePeriod)
        {
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(_brokerHostName, 1883)
                .WithClientId(clientId)
                .WithCredentials(username, password)
                .WithCleanSession(cleanSession)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(keepAlivePeriod));
            if (willFlag)
            {
                options.WithWillTopic(willTopic)
                    .WithWillPayload(willMessage)
                    .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)willQosLevel)
                    .WithWillRetain(willRetain);
            }
            var result = _client.ConnectAsync(options.Build()).GetAwaiter().GetResult();
            if (result.ResultCode != MqttClientConnectResultCode.Success)
                throw new InvalidOperationException("Broker recusou a conexão: " + result.ResultCode);
            return 0;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            var options = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; i++)
                options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            _client.SubscribeAsync(options.Build()).GetAwaiter().GetResult();
            // Always returns 0, whereas M2Mqtt returns the identifier of the subscribe message it
            // sent.
            return 0;
        }

        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(message)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qosLevel)
                .WithRetainFlag(retain)
                .Build();
            _client.PublishAsync(applicationMessage).GetAwaiter().GetResult();
            // Always returns 0, whereas M2Mqtt returns the identifier it gave the published
            // message.
            return 0;
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgBase
    {
        public const byte QOS_LEVEL_AT_LEAST_ONCE = 0x01;
    }

    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(byte[] message)
        {
            Message = message;
        }

        public byte[] Message { get; }
    }
}
