/*
 * Keeps a websocket link to a MuteDeck service on the local machine, turns its status pushes into
 * public fields, and sends it JSON commands. Load calls StartAPIChecks, which starts a loop that
 * never ends while the plugin is loaded. Each pass of that loop builds a new socket and token
 * source, sends an identify message, and then reads messages until the socket closes. Each
 * complete text message goes to processIncomingMessage, which updates the mute, video, share,
 * record and Teams flags or replaces customActionList. Command methods build JSON with
 * constructMessage and pass it to sendWebsocketMessage, which drops the command while
 * websocketIsConnected is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Loupedeck.MuteDeckPlugin
{
    // This class contains the plugin-level logic of the Loupedeck plugin.
    public class MuteDeckPlugin : Plugin
    {
        /// <summary>
        /// Set to 200 when no MuteDeck is found, or from the "status" key in setMuteDeckStatus.
        /// </summary>
        public double callStatus;
        /// <summary>
        /// These four status strings take the raw values of the "mute", "video", "share" and
        /// "record" keys, and become "disabled" after every connection ends.
        /// </summary>
        public string muteStatus;
        public string recordStatus;
        public string videoStatus;
        public string shareStatus;
        /// <summary>
        /// Becomes true on any update-status message, and false at start-up and after each
        /// connection ends.
        /// </summary>
        public bool muteDeckRunning;

        /// <summary>
        /// MuteDeck websocket integration
        /// </summary>
        /// 

        public List<string> customActionList = new List<string>();

        /// <summary>
        /// Gates every outgoing command. It becomes true after the identify message is sent and
        /// after each complete text message; it becomes false on close, on error and after each
        /// 30-second wait.
        /// </summary>
        public bool websocketIsConnected;
        /// <summary>
        /// True when the last "teams_api" value received contains the text "active".
        /// </summary>
        public bool teamsApiAvailable;

        /// <summary>
        /// Both objects are replaced on every reconnect pass. The connect, send and receive calls
        /// all use the same token.
        /// </summary>
        private ClientWebSocket websocket;
        private CancellationTokenSource websocketCancellationTokenSource;
        /// <summary>
        /// Set by Unload and checked only at the top of each reconnect pass.
        /// </summary>
        private bool pluginUnloaded;

        /// <summary>
        /// Resets the flags and starts the reconnect loop. It returns true as soon as the loop
        /// reaches its first await, before any connection exists.
        /// </summary>
        public bool StartAPIChecks()
        {
            PluginLog.Info("StartAPIChecks");
            muteDeckRunning = false;
            websocketIsConnected = false;
            teamsApiAvailable = false;

            // Process each general API call
            startWebsocket();

            // Return
            return true;
        }

        // Websocket
        // Starts the connection to the MuteDeck websocket
        public void startWebsocket()
        {
            PluginLog.Info("startWebsocket");

            // The returned task is not awaited, so the reconnect loop keeps running in the
            // background after this method returns.
            StartWebsocketAsync();
        }

        public async Task ConnectAsync()
        {
            try
            {
                await websocket.ConnectAsync(new Uri("ws://localhost:3492"), websocketCancellationTokenSource.Token);
                // The identify message must be the first thing sent after connecting. It has the
                // same three fields that constructMessage produces for a plain action.
                string identifyMessage = "{\"source\":\"plugin\",\"action\":\"identify\",\"identifier\":\"Loupedeck\"}";
                byte[] jsonBytes = Encoding.UTF8.GetBytes(identifyMessage);
                var identifyMessageSegment = new ArraySegment<byte>(jsonBytes);
                await websocket.SendAsync(identifyMessageSegment, WebSocketMessageType.Text, endOfMessage: true, websocketCancellationTokenSource.Token);
                // Set only after the identify message has gone out, so commands cannot be sent
                // before it.
                websocketIsConnected = true;
                // Returns only when the socket leaves the Open state. Control then falls back to
                // the reconnect loop.
                await ReceiveDataAsync();
            }
            catch (Exception ex)
            {
                // Connect, send and receive failures, including cancellation, all end here. This
                // method therefore always returns normally to the loop.
                PluginLog.Error($"MuteDeckPluginAPI.ConnectAsync() WebSocket error: {ex.Message}");
                websocketIsConnected = false;
            }
        }

        public async Task StartWebsocketAsync()
        {
            // Runs until the plugin is unloaded: each pass releases the last socket and token
            // source, builds fresh ones, tries to connect, then waits 30 seconds before retrying,
            // whether the previous connection failed or was closed.
            while (!pluginUnloaded)
            {
                try
                {
                    websocket?.Dispose();
                    websocketCancellationTokenSource?.Dispose();
                    websocket = new ClientWebSocket();
                    websocketCancellationTokenSource = new CancellationTokenSource();

                    await ConnectAsync();
                    // Runs after every connection ends, whether it failed or closed, so the fields
                    // never keep values from the lost connection.
                    setNoMuteDeckFoundStatus();
                }
                catch (Exception ex)
                {
                    PluginLog.Error($"MuteDeckPluginAPI.StartWebsocketAsync() WebSocket error: {ex.Message}");
                    await websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing the connection", websocketCancellationTokenSource.Token);
                    websocketIsConnected = false;
                }
                // The wait is fixed at 30 seconds, so a dropped connection can take up to 30
                // seconds to be retried.
                await Task.Delay(TimeSpan.FromSeconds(30));
                websocketIsConnected = false;
            }
        }

        private async Task ReceiveDataAsync()
        {
            // A message longer than 1,024 bytes arrives over several receives, and its fragments
            // are collected in messageStream. A 2,500-byte message needs at least three receives.
            var buffer = new ArraySegment<byte>(new byte[1024]);
            var messageStream = new MemoryStream();

            while (websocket.State == WebSocketState.Open)
            {
                var result = await websocket.ReceiveAsync(buffer, websocketCancellationTokenSource.Token);

                switch (result.MessageType)
                {
                    case WebSocketMessageType.Text:
                        // Offset 0 is correct because the segment covers the whole array.
                        messageStream.Write(buffer.Array, 0, result.Count);
                        if (!result.EndOfMessage)
                        {
                            // This break leaves only the switch. The next receive then continues
                            // the same message.
                            break;
                        }
                        var receivedMessage = Encoding.UTF8.GetString(messageStream.ToArray());
                        // Empties the stream so the next message starts clean.
                        messageStream.SetLength(0);
                        // A message that is not valid JSON, or that fails in
                        // processIncomingMessage, is logged and skipped. The connection stays
                        // open.
                        try
                        {
                            // Parse the JSON message
                            using JsonDocument document = JsonDocument.Parse(receivedMessage);
                            processIncomingMessage(document.RootElement);                           
                        }
                        catch (Exception ex) 
                        {
                            PluginLog.Error($"MuteDeckPluginAPI.ReceiveDataAsync() Failed parsing websocket message into JSON object: {ex.Message}"); 
                        }
                        // Any complete text message counts as proof of connection, even one that
                        // failed to parse.
                        websocketIsConnected = true;
                        break;

                    // Binary messages match no case and are ignored. On Close the socket replies
                    // with its own close, and the while condition then ends the loop.
                    case WebSocketMessageType.Close:
                        await websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing the connection", websocketCancellationTokenSource.Token);
                        // Cancelling also affects any send still pending on this token source.
                        websocketCancellationTokenSource.Cancel();
                        websocketIsConnected = false;
                        break;
                }
            }
        }

        // Message parsing
        public void processIncomingMessage(JsonElement newStatus)
        {
            // Re-parses the element as a mutable node. AsObject throws if the root is not a JSON
            // object, and ReceiveDataAsync catches that.
            var jsonNode = JsonNode.Parse(newStatus.GetRawText())?.AsObject();
            // A message with no "action" value is ignored. Actions other than the two handled
            // below are ignored as well.
            var action = jsonNode?["action"] as JsonValue;

            if (action != null)
            {
                // Throws if "action" is not a JSON string.
                string actionString = action.GetValue<string>();

                if (actionString == "update-status")
                {
                    muteDeckRunning = true;

                    // Each key is optional, and a missing key keeps the field's previous value.
                    // The locals shadow the fields, which is why the assignments use this.
                    var muteStatus = jsonNode?["mute"] as JsonValue;
                    if (muteStatus != null)
                    {
                        this.muteStatus = muteStatus.GetValue<string>();
                    }

                    var videoStatus = jsonNode?["video"] as JsonValue;
                    if (videoStatus != null)
                    {
                        this.videoStatus = videoStatus.GetValue<string>();
                    }

                    var shareStatus = jsonNode?["share"] as JsonValue;
                    if (shareStatus != null)
                    {
                        this.shareStatus = shareStatus.GetValue<string>();
                    }

                    var recordStatus = jsonNode?["record"] as JsonValue;
                    if (recordStatus != null)
                    {
                        this.recordStatus = recordStatus.GetValue<string>();
                    }

                    // jsonNode cannot be null here, because action was read from it. For example,
                    // "active" gives true and "disabled" gives false; a missing key keeps the old
                    // value.
                    var teamsApi = jsonNode["teams_api"] as JsonValue;
                    if (teamsApi != null)
                    {
                        this.teamsApiAvailable = teamsApi.GetValue<string>()?.Contains("active") ?? false;
                    }
                }
                else if (actionString == "list-custom-actions")
                {
                    // The list is replaced rather than merged. It is left empty when
                    // "custom_actions" is missing.
                    customActionList.Clear(); 

                    var customActions = jsonNode["custom_actions"] as JsonArray;
                    if (customActions != null)
                    {
                        foreach (var customAction in customActions)
                        {
                            // Entries that are not objects, or that have no name or an empty name,
                            // are skipped. Duplicate names are kept.
                            var actionEntry = customAction as JsonObject;
                            if (actionEntry != null)
                            {
                                var actionName = actionEntry["name"] as JsonValue;
                                if (actionName != null)
                                {
                                    string action_name = actionName.GetValue<string>();

                                    if (!string.IsNullOrEmpty(action_name))
                                    {
                                        customActionList.Add(action_name);
                                    }
                                }
                            }
                        }
                    }

                    PluginLog.Info($"Received custom actions from MuteDeck: {string.Join(", ", customActionList)}");
                }
            }
        }

        private void sendWebsocketMessage(string message)
        {
            // A command sent without a connection is dropped, not queued.
            if (!websocketIsConnected)
            {
                // Sending message only possible when websocket connected
                return;
            }

            byte[] byteArray = Encoding.UTF8.GetBytes(message);
            var segment = new ArraySegment<byte>(byteArray);
            websocket.SendAsync(segment, WebSocketMessageType.Text, endOfMessage: true, websocketCancellationTokenSource.Token);

            PluginLog.Info("MuteDeckAPI.sendWebsocketMessage() Sending message: " + message);
        }

        // Updates for getting notifications
        public void setNoMuteDeckFoundStatus()
        {
            muteDeckRunning = false;
            callStatus = 200;
            muteStatus = "disabled";
            videoStatus = "disabled";
            shareStatus = "disabled";
            recordStatus = "disabled";
        }

        /// <summary>
        /// All five fields are taken from one object, callStatus included. Because the argument is
        /// dynamic, the key lookups and the conversions to double and string are bound at runtime.
        /// </summary>
        public void setMuteDeckStatus(dynamic newStatus)
        {
            muteDeckRunning = true;

            callStatus          = newStatus["status"];
            muteStatus          = newStatus["mute"];
            videoStatus         = newStatus["video"];
            shareStatus         = newStatus["share"];
            recordStatus        = newStatus["record"];
        }

        /// <summary>
        /// constructMessage("custom-action", "Demo") yields
        /// {"source":"plugin","identifier":"Loupedeck","action":"custom-action","name":"Demo"}. A
        /// null or empty name leaves the "name" field out.
        /// </summary>
        public string constructMessage(string action, string customActionName = "")
        {
            string message = "";
            var basicMessage = new
            {
                source = "plugin",
                identifier = "Loupedeck",
                action = action
            }; 
            if (!String.IsNullOrEmpty(customActionName))
            {
                var basicMessageWithCustomActionName = new
                {
                    source = "plugin",
                    identifier = "Loupedeck",
                    action = action,
                    name = customActionName
                };

                message = JsonSerializer.Serialize(basicMessageWithCustomActionName);
            }
            else
            {
                message = JsonSerializer.Serialize(basicMessage);
            }
            return message;
        }

        // Actions
        public void ToggleMute()
        {
            // Each command method sends a single action string and nothing else. Its effect
            // depends on the MuteDeck side.
            string message = constructMessage("toggle_mute");
            sendWebsocketMessage(message);
        }

        public void ToggleVideo()
        {
            string message = constructMessage("toggle_video");
            sendWebsocketMessage(message);
        }

        public void ToggleShare()
        {
            string message = constructMessage("toggle_share");
            sendWebsocketMessage(message);
        }

        public void LeaveMeeting()
        {
            string message = constructMessage("leave_meeting");
            sendWebsocketMessage(message);
        }

        public void ToggleRecord()
        {
            string message = constructMessage("toggle_record");
            sendWebsocketMessage(message);
        }

        public void TriggerCustomAction(string actionName)
        {
            // An empty actionName produces a message with no "name" field.
            string message = constructMessage("custom-action", actionName);
            sendWebsocketMessage(message);
        }

        public void BringToFront()
        {
            string message = constructMessage("bring-to-front");
            sendWebsocketMessage(message);
        }

        // Data/update methods
        public List<string> GetCustomActionList()
        {
            // Returns the live list, not a copy, so it changes whenever a list-custom-actions
            // message arrives.
            return customActionList;
        }


        public void toggleBackgroundBlur()
        {
            string message = constructMessage("background-blur");
            sendWebsocketMessage(message);
        }

        public void raiseHand()
        {
            string message = constructMessage("raise-hand");
            sendWebsocketMessage(message);
        }

        /// <summary>
        /// Each reaction method sends its own "react-" action.
        /// </summary>
        public void reactionApplause()
        {
            string message = constructMessage("react-applause");
            sendWebsocketMessage(message);
        }

        public void reactionLaugh()
        {
            string message = constructMessage("react-laugh");
            sendWebsocketMessage(message);
        }

        public void reactionLike()
        {
            string message = constructMessage("react-like");
            sendWebsocketMessage(message);
        }
        public void reactionLove()
        {
            string message = constructMessage("react-love");
            sendWebsocketMessage(message);
        }
        public void reactionWow()
        {
            string message = constructMessage("react-wow");
            sendWebsocketMessage(message);
        }

        // Methods called by Loupedeck
        public override bool UsesApplicationApiOnly { get { return true; } }
        public override bool HasNoApplication { get { return true; } }        

        // Plugin constructor
        public MuteDeckPlugin()
        {
            // Initialize the plugin log
            PluginLog.Init(this.Log);

            // Initialize plugin resources
            PluginResources.Init(this.Assembly);
        }

        // This method is called when the plugin is loaded during the Loupedeck service start-up
        public override void Load()
        {
            // These names must match the embedded resource paths exactly for the icons to load.
            this.Info.Icon16x16   = EmbeddedResources.ReadImage("Loupedeck.MuteDeckPlugin.Icons.MuteDeck-icon-16x16-greyscale.png");
            this.Info.Icon32x32   = EmbeddedResources.ReadImage("Loupedeck.MuteDeckPlugin.Icons.MuteDeck-icon-32x32-greyscale.png");
            this.Info.Icon48x48   = EmbeddedResources.ReadImage("Loupedeck.MuteDeckPlugin.Icons.MuteDeck-icon-48x48-greyscale.png");
            this.Info.Icon256x256 = EmbeddedResources.ReadImage("Loupedeck.MuteDeckPlugin.Icons.MuteDeck-icon-256x256-greyscale.png");

            // Connecting starts in the background; until it succeeds the keys show MuteDeck not
            // found and all commands are ignored.
            StartAPIChecks();
        }

        // This method is called when the plugin is unloaded during the Loupedeck service shutdown
        public override void Unload()
        {
            // Ends the reconnect loop after its current wait and closes the connection.
            pluginUnloaded = true;
            websocket?.Dispose();
        }
    }
}
