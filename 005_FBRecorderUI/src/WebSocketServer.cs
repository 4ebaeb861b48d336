/*
 * Runs a localhost HTTP listener that upgrades requests to a websocket and serves one client at a
 * time on a background task. Start reads the port from the app's recorder settings and captures
 * the caller's SynchronizationContext, which is later used to post DataReceived and Closed back to
 * that thread. AcceptConnections waits for a request, accepts the upgrade, stores the socket in
 * the shared webSocket field and stays in ReceiveMessages until the socket closes. SendDataAsync
 * reads that same field, so sends only go out while a client is connected. Stop closes the
 * listener, which ends the accept loop, and aborts any open socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBRecorderUI
{
    /// <summary>
    /// A websocket server on localhost for the browser side: it reads each text message through
    /// the factory into an FBWSData* object and raises DataReceived with it, and sends the
    /// recorder's status back. One connection is served at a time; Closed is raised when it ends.
    /// Both events are raised on the thread that called Start (the UI thread).
    /// </summary>
    public class WebSocketServer
    {
        /// <summary>
        /// Turns each complete JSON message into a typed data object; every connection uses the
        /// same factory.
        /// </summary>
        private FBWSDataFactory dataFactory;
        private HttpListener listener;
        private WebSocket webSocket;
        /// <summary>
        /// Captured in Start; posting through it keeps event handlers off the listener's worker
        /// thread. When Start runs on a thread without a context, a plain SynchronizationContext
        /// posts to the thread pool instead.
        /// </summary>
        private SynchronizationContext syncContext;

        public event EventHandler Closed;
        public event EventHandler<object> DataReceived;

        public WebSocketServer(FBWSDataFactory dataFactory)
        {
            this.dataFactory = dataFactory;
        }

        public void Start()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A second Start while listening does nothing, so the same prefix is never registered
            // twice.
            if (listener != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, already started");
                return;
            }

            syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
            int port = ((App)Application.Current).recorderSettings.WebSocketPort;
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                // Reset so that a later Start can try again, for example after the port has been
                // freed.
                listener = null;
                return;
            }
            // The listener is passed in rather than read from the field, so the loop keeps its own
            // reference after Stop sets the field to null.
            Task.Run(() => AcceptConnections(listener));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, listening on port {0}", port);
        }

        public void Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
            // Abort ends a pending ReceiveAsync with an exception, which AcceptConnections catches
            // and logs before it raises Closed.
            webSocket?.Abort();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public Task SendDataAsync(FBWSDataStatus data)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Copied once, so a connection ending on the worker thread cannot swap the field
            // between the state check and the send.
            var socket = webSocket;
            if (socket == null || socket.State != WebSocketState.Open)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, not connected");
                // Returning a completed task lets callers await the call without checking the
                // connection themselves.
                return Task.CompletedTask;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private async Task AcceptConnections(HttpListener listener)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception ex)
                {
                    // Stop closes the listener, which ends the wait with an exception.
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Listener stopped: {0}", ex.Message);
                    break;
                }

                // A plain HTTP request gets status 400, and the loop goes back to waiting for the
                // next request.
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                try
                {
                    HttpListenerWebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
                    webSocket = wsContext.WebSocket;
                    await ReceiveMessages(webSocket);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
                // Runs after both a clean close and an error, so the field is empty and Closed is
                // raised once for each upgrade attempt.
                webSocket?.Dispose();
                webSocket = null;
                syncContext.Post(state => Closed?.Invoke(this, EventArgs.Empty), null);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private async Task ReceiveMessages(WebSocket socket)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Frames arrive in chunks of up to 4096 bytes and are collected in the stream until
            // EndOfMessage. A 10000-byte message therefore takes three reads (4096, 4096 and 1808
            // bytes) before it is parsed.
            var buffer = new byte[4096];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Answers the client's close handshake; after this the socket leaves the Open
                    // state, so the loop would end anyway.
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                string json = Encoding.UTF8.GetString(message.ToArray());
                // Empties the stream so that the next message starts again at offset 0.
                message.SetLength(0);
                FBWSDataBase data = dataFactory.Create(json);
                // data is a fresh local for each message, so each posted callback keeps its own
                // object.
                syncContext.Post(state => DataReceived?.Invoke(this, data), null);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
