using Microsoft.AspNetCore.SignalR;

namespace MBFHI.Hubs
{
    /// <summary>
    /// The controllers push to every client through IHubContext; the hub itself has no methods.
    /// </summary>
    public class ChatHub : Hub
    {
    }
}
