// Stand-in for the MuteDeck desktop helper app: a WebSocket server on localhost:3492 that keeps
// one call's state, sends it to the plug-in and prints what the plug-in asks it to do.
// Usage: dotnet run --project stubs/MuteDeck [custom action name ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

var customActions = args;
// A call is in progress from the start.
var status = new Dictionary<string, string>
{
    ["mute"] = "inactive", ["video"] = "inactive", ["share"] = "inactive", ["record"] = "inactive", ["teams_api"] = "active",
};
var inCall = true;

var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:3492/");
listener.Start();
Console.WriteLine($"MuteDeck stand-in on ws://localhost:3492, custom actions: {string.Join(", ", customActions)}");

// One connection at a time; when it ends, the next is accepted.
while (true)
{
    var context = await listener.GetContextAsync();
    if (!context.Request.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        context.Response.Close();
        continue;
    }
    var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
    Console.WriteLine("Plug-in connected");
    try
    {
        string message;
        while ((message = await Receive(socket)) != null)
        {
            Console.WriteLine($"Received: {message}");
            await Handle(socket, message);
        }
    }
    catch (WebSocketException ex)
    {
        Console.WriteLine($"Connection error: {ex.Message}");
    }
    Console.WriteLine("Plug-in disconnected");
}

async Task Handle(WebSocket socket, string message)
{
    var json = JsonDocument.Parse(message).RootElement;
    var action = json.GetProperty("action").GetString();
    switch (action)
    {
        case "identify":
            await SendStatus(socket);
            await Send(socket, new { action = "list-custom-actions", custom_actions = customActions.Select(name => new { name }) });
            break;
        case "toggle_mute" or "toggle_video" or "toggle_share" or "toggle_record":
            var field = action.Substring("toggle_".Length);
            if (inCall)
            {
                status[field] = status[field] == "active" ? "inactive" : "active";
            }
            Console.WriteLine(inCall ? $"{field} is now {status[field]}" : "No call");
            await SendStatus(socket);
            break;
        case "leave_meeting":
            inCall = false;
            foreach (var key in status.Keys.ToList())
            {
                status[key] = "disabled";
            }
            Console.WriteLine("Left the meeting");
            await SendStatus(socket);
            break;
        case "custom-action":
            var name = json.TryGetProperty("name", out var value) ? value.GetString() : null;
            Console.WriteLine(customActions.Contains(name) ? $"Running custom action {name}" : $"Custom action {name} is not in the list");
            break;
        case "bring-to-front":
            Console.WriteLine("Bringing the meeting window to the front");
            break;
        case "background-blur":
            Console.WriteLine("Toggling background blur");
            break;
        case "raise-hand":
            Console.WriteLine("Raising hand");
            break;
        default:
            if (action.StartsWith("react-"))
            {
                Console.WriteLine($"Sending reaction {action.Substring("react-".Length)}");
            }
            break;
    }
}

Task SendStatus(WebSocket socket) => Send(socket, new Dictionary<string, string>(status) { ["action"] = "update-status" });

async Task Send(WebSocket socket, object message)
{
    var text = JsonSerializer.Serialize(message);
    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
    Console.WriteLine($"Sent: {text}");
}

// The next whole text message, or null once the plug-in closes the connection.
static async Task<string> Receive(WebSocket socket)
{
    var buffer = new byte[1024];
    using var message = new MemoryStream();
    while (true)
    {
        var result = await socket.ReceiveAsync(buffer, default);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", default);
            return null;
        }
        message.Write(buffer, 0, result.Count);
        if (result.EndOfMessage)
        {
            return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
