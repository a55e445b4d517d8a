/*
 * Defines a disposable channel that sends and receives raw bytes, either whole arrays or an offset
 * and count, sends text messages, and raises OnReceivedMessage for incoming text.
 */
using System;
using System.Threading.Tasks;

namespace WebsocketConnection
{
    internal delegate void MessageReceivedHandler(string message);

    internal interface IProxyChannel : IDisposable
    {
        Task SendAsync(byte[] data);

        Task SendAsync(byte[] data, int offset, int count);

        Task<int> ReceiveAsync(byte[] data);

        Task<int> ReceiveAsync(byte[] data, int offset, int count);

        Task SendMessageAsync(string message);

        event MessageReceivedHandler OnReceivedMessage;
    }
}
