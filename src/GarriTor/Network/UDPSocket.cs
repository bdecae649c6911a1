using System;
using System.Net;
using System.Net.Sockets;

namespace GarriTor.Network
{
   /// <summary>
   /// A UDP socket bound to a local end point: each Send is one datagram, each Receive one.
   /// </summary>
   public class UDPSocket : IDisposable
   {
      private readonly Socket socket_;

      public UDPSocket(IPEndPoint localEndpoint)
      {
         socket_ = new Socket(localEndpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
         socket_.Bind(localEndpoint);
      }

      public void Send(byte[] buffer, IPEndPoint remoteEndpoint)
      {
         socket_.SendTo(buffer, remoteEndpoint);
      }

      /// <summary>
      /// Blocks until a datagram arrives and returns its length; 0 once the socket is closed.
      /// </summary>
      public int Receive(byte[] buffer)
      {
         try
         {
            return socket_.Receive(buffer);
         }
         catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
         {
            return 0;
         }
      }

      public void Dispose()
      {
         socket_.Dispose();
      }
   }
}
