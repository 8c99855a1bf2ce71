// Stand-in for the networking library's transport (Mirror.Transport): no sockets, only the active transport, its port and the client error event.
using System;
using UnityEngine;

namespace Mirror
{
    public enum TransportError
    {
        Timeout
    }

    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;

        public int port = 7777;

        public Action<TransportError, string> OnClientError;
    }

    // The default transport to put beside the NetworkManager.
    public class PortTransport : Transport
    {
    }
}
