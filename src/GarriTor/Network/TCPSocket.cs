using System;
using System.Net;
using System.Net.Sockets;

namespace GarriTor.Network
{
   /// <summary>
   /// A TCP connection from a bound local end point, as the RTSP client uses it.
   /// </summary>
   public class TCPSocket : IDisposable
   {
      private readonly Socket socket_;

      public TCPSocket(IPEndPoint localEndpoint)
      {
         socket_ = new Socket(localEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
         socket_.Bind(localEndpoint);
      }

      public void Connect(IPEndPoint remoteEndpoint)
      {
         socket_.Connect(remoteEndpoint);
      }

      /// <summary>
      /// Writes all of the bytes.
      /// </summary>
      public void Send(byte[] buffer)
      {
         int sent = 0;
         while (sent < buffer.Length)
            sent += socket_.Send(buffer, sent, buffer.Length - sent, SocketFlags.None);
      }

      /// <summary>
      /// Blocks until bytes arrive and returns their count; 0 once the connection is shut or
      /// closed.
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

      public void Shutdown()
      {
         try
         {
            socket_.Shutdown(SocketShutdown.Both);
         }
         catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
         {
         }
      }

      public void Close()
      {
         socket_.Close();
      }

      public void Dispose()
      {
         socket_.Dispose();
      }
   }
}
