/*
 * Sends request bytes over chosen network interfaces and listens for announcements, passing each
 * reply to a callback as raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Zeroconf
{
    internal interface INetworkInterface
    {
        /// <summary>
        /// Each response reaches onResponse with its sender IPAddress and bytes; cancellationToken
        /// can stop the request.
        /// </summary>
        Task NetworkRequestAsync(byte[] requestBytes, TimeSpan scanTime, int retries, int retryDelayMilliseconds, Action<IPAddress, byte[]> onResponse, CancellationToken cancellationToken, IEnumerable<NetworkInterface> netInterfacesToSendRequestOn);

        Task ListenForAnnouncementsAsync(Action<AdapterInformation, string, byte[]> callback, CancellationToken cancellationToken);
    }
}
