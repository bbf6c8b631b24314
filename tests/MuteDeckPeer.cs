namespace Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using Loupedeck.MuteDeckPlugin;

    // A WebSocket peer on localhost:3492 in the helper app's place: it records what the plug-in
    // sends and sends what a test gives it.
    internal sealed class MuteDeckPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private WebSocket _socket;

        public MuteDeckPeer()
        {
            this._listener.Prefixes.Add("http://localhost:3492/");
            this._listener.Start();
        }

        // Takes the connection of this plug-in and returns its first message. An earlier test's
        // plug-in may reconnect at any time, so each connection is sent a list holding a fresh
        // name, and only the one whose plug-in then holds that name is kept.
        public String Accept(MuteDeckPlugin plugin)
        {
            while (true)
            {
                var context = this._listener.GetContextAsync();
                if (!context.Wait(10000))
                {
                    throw new TimeoutException("The plug-in did not connect");
                }
                this._socket = context.Result.AcceptWebSocketAsync(null).Result.WebSocket;
                var first = this.Receive();
                var mark = Guid.NewGuid().ToString();
                this.Send($"{{\"action\":\"list-custom-actions\",\"custom_actions\":[{{\"name\":\"{mark}\"}}]}}");
                if (PluginTests.Eventually(() => plugin.GetCustomActionList().Contains(mark), 2000))
                {
                    return first;
                }
            }
        }

        public void Send(String text) => this.SendFragments(text, Int32.MaxValue);

        public void SendFragments(String text, Int32 fragmentSize)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            for (var start = 0; start < bytes.Length; start += fragmentSize)
            {
                var count = Math.Min(fragmentSize, bytes.Length - start);
                this._socket.SendAsync(new ArraySegment<Byte>(bytes, start, count), WebSocketMessageType.Text, start + count == bytes.Length, default).Wait();
            }
        }

        // The plug-in's next message; fails when none comes within five seconds.
        public String Receive()
        {
            var buffer = new Byte[4096];
            using (var timeout = new CancellationTokenSource(5000))
            {
                var result = this._socket.ReceiveAsync(buffer, timeout.Token).Result;
                return Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
        }

        public void Close() => this._socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", default).Wait();

        public void Dispose() => this._listener.Close();
    }
}
