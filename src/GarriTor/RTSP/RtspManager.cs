/*
 * Runs an RTSP client session over one TCP or UDP socket. Init resolves the server and opens the
 * socket. Start launches a receiver thread, which splits incoming text into whole messages and
 * queues them, and a dispatcher thread, which takes them off the queue, updates session state from
 * replies and then raises the callbacks. Each built request gets a fresh CSeq, a User-Agent, the
 * Session ID once one is known and, after a 401 challenge with credentials set, an Authorization
 * header. Replies are tied to requests by CSeq: DESCRIBE replies fill the track list and SETUP
 * replies set the session ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GarriTor.Network;
using GarriTor.SDP;

namespace GarriTor.RTSP
{
   public class RTSPManager : IDisposable
   {
      public delegate void RequestReceivedCallback(RTSPRequest request);
      public delegate void ResponseReceivedCallback(RTSPResponse response);

      /// <summary>
      /// Raised on the dispatcher thread after ProcessMessage has applied the message, one message
      /// at a time, so a slow handler delays every later message.
      /// </summary>
      public RequestReceivedCallback OnRequestReceived;
      public ResponseReceivedCallback OnResponseReceived;

      private bool isRunning;
      private string localAddress_;
      private int localPort_;
      private string remoteAddress_;
      private URL remoteURL_;
      /// <summary>
      /// Next CSeq to hand out; starts at 0 and goes up by one on each GetNewSequence call.
      /// </summary>
      private uint seqNum_;
      private string userAgent_;
      /// <summary>
      /// Target of PLAY and TEARDOWN; starts as the server URL and is replaced by a DESCRIBE
      /// reply's Content-Base or absolute session control URL.
      /// </summary>
      private URL sessionURL;
      /// <summary>
      /// Taken from the last SETUP reply that carried a Session header; until then no Session
      /// header is sent.
      /// </summary>
      private string sessionID;
      private bool isTcpConnection;
      private ASCIIEncoding asciiEncoder;
      private IPEndPoint localEndpoint;
      private IPEndPoint remoteEndpoint;
      /// <summary>
      /// Init creates only one of the two sockets, chosen by the URL scheme, and every send and
      /// receive goes through that one.
      /// </summary>
      private UDPSocket udpSocket;
      private TCPSocket tcpSocket;
      private Thread receiverThread;
      private Semaphore receiveSemaphore;
      /// <summary>
      /// Used only as a lock object guarding messageList; nothing waits on it as a mutex.
      /// </summary>
      private Mutex receiveMutex;
      /// <summary>
      /// Parsed messages waiting for the dispatcher, oldest first, counted by receiveSemaphore.
      /// </summary>
      private List<RTSPMessage> messageList;
      /// <summary>
      /// Every sent request is kept here so replies can be matched by CSeq; entries are never
      /// removed, so the list grows for the life of the manager. Send adds to it on the caller's
      /// thread while the dispatcher reads it, so both lock it.
      /// </summary>
      private List<RTSPRequest> requestList;
      /// <summary>
      /// Filled on the dispatcher thread; each DESCRIBE reply appends to it, so a repeated DESCRIBE
      /// adds the tracks again.
      /// </summary>
      private List<TrackInfo> trackList;
      private readonly DelegateManager delManager;

      private string username;
      private string password;
      private bool credentialsAvailable;
      private bool autoAuthenticate;
      /// <summary>
      /// Counts automatic retries after 401 replies; it is only ever incremented, so the limit
      /// applies over the manager's whole life.
      /// </summary>
      private int authenticationAttempts;
      private int maxAuthenticationAttempts;
      /// <summary>
      /// Last WWW-Authenticate challenge kept from a 401 reply; AddAuthorization signs later
      /// requests with it.
      /// </summary>
      private WwwAuth authenticationHeader;

      public RTSPManager()
      {
         asciiEncoder = new ASCIIEncoding();
         messageList = new List<RTSPMessage>();
         requestList = new List<RTSPRequest>();
         trackList = new List<TrackInfo>();
         // Counts the queued messages from 0; Stop releases it once more than there are messages,
         // so it has no low ceiling.
         receiveSemaphore = new Semaphore(0, int.MaxValue);
         receiveMutex = new Mutex();
         delManager = new DelegateManager();
         // A 401 challenge is kept and answered only while the attempts are below this.
         maxAuthenticationAttempts = 3;
      }

      /// <summary>
      /// Stop runs first so the worker loops see isRunning false before the semaphore and sockets
      /// they use are disposed; the receiver thread, which may be about to release the semaphore,
      /// is waited for.
      /// </summary>
      private void ReleaseResources()
      {
         if (isRunning)
            Stop();
         if (receiverThread != null)
            receiverThread.Join();

         if (receiveSemaphore != null)
            receiveSemaphore.Dispose();
         if (receiveMutex != null)
            receiveMutex.Dispose();

         if (udpSocket != null)
            udpSocket.Dispose();
         if (tcpSocket != null)
            tcpSocket.Dispose();
      }

      public bool Init(string localAddress, int localPort, string remoteURL)
      {
         IPHostEntry hostEntry = null;
         string remoteHost = null;

         localAddress_ = localAddress;
         localPort_ = localPort;
         remoteAddress_ = remoteURL;
         remoteURL_ = new URL(remoteURL);

         // A port of -1 or 0 is taken as unset and replaced with 554, the standard RTSP port.
         if (remoteURL_.Port == -1 || remoteURL_.Port == 0)
            remoteURL_.Port = 554;

         // Only the scheme "rtsp" uses TCP; any other scheme sends over UDP.
         isTcpConnection = remoteURL_.UriScheme == "rtsp";

         sessionURL = remoteURL_;

         // The local address must be a literal IP for IPAddress.Parse; only the remote host may be
         // a name.
         localEndpoint = new IPEndPoint(IPAddress.Parse(localAddress), localPort);
         IPAddress remoteAddressIP = null;
         // A host name is resolved through DNS and its first address is used; a name with no
         // addresses makes Init return false before any socket is made.
         bool isIPAddress = IPAddress.TryParse(sessionURL.Address, out remoteAddressIP);
         if (!isIPAddress)
         {
            hostEntry = Dns.GetHostEntry(sessionURL.Address);
            if (hostEntry.AddressList.Length == 0)
               return false;
            remoteHost = hostEntry.AddressList[0].ToString();
         }
         else
         {
            remoteHost = sessionURL.Address;
         }
         remoteEndpoint = new IPEndPoint(IPAddress.Parse(remoteHost), sessionURL.Port);

         // The TCP socket is connected here, while the UDP socket is only bound, and the server
         // endpoint is given on each Send.
         if (isTcpConnection)
         {
            tcpSocket = new TCPSocket(localEndpoint);
            tcpSocket.Connect(remoteEndpoint);
         }
         else
         {
            udpSocket = new UDPSocket(localEndpoint);
         }

         return true;
      }

      /// <summary>
      /// Credentials alone add nothing to requests: AddAuthorization also needs a challenge kept
      /// from a 401 reply.
      /// </summary>
      public void SetCredentials(string Username, string Password)
      {
         credentialsAvailable = true;
         username = Username;
         password = Password;
      }

      public RTSPOptions CreateOptions()
      {
         RTSPOptions msg = null;

         msg = new RTSPOptions(remoteURL_);

         AddBaseHeaders(msg);

         return msg;
      }

      public RTSPDescribe CreateDescribe()
      {
         RTSPDescribe describeMsg = null;
         Accept acceptHeader = null;

         describeMsg = new RTSPDescribe(remoteURL_);

         AddBaseHeaders(describeMsg);

         acceptHeader = new Accept();
         describeMsg.AddBaseHeader(acceptHeader);

         // Authorization is added only if credentials are set and a challenge has already been
         // kept, so the first DESCRIBE to a protected server goes without it.
         AddAuthorization(describeMsg, describeMsg);

         return describeMsg;
      }

      public RTSPSetup CreateSetup(TrackInfo ti, uint mediaport)
      {
         RTSPSetup setupMsg = null;
         Transport transportHeader = null;
         URL aggregateUrl = null;
         string portRange = null;

         aggregateUrl = ti.aggreateURL;
         // The track ID from the media's SDP control attribute is added as a path element to that
         // track's copy of the session URL.
         aggregateUrl.AddPathElement(ti.trackID);

         setupMsg = new RTSPSetup(aggregateUrl);

         AddBaseHeaders(setupMsg);

         transportHeader = new Transport();
         // Two consecutive client ports are requested: mediaport 5000 gives "5000-5001".
         portRange = (mediaport).ToString() + "-" + (mediaport + 1).ToString();
         transportHeader.Client_port = portRange;
         setupMsg.AddBaseHeader(transportHeader);

         AddAuthorization(setupMsg, setupMsg);

         return setupMsg;
      }

      public RTSPPlay CreatePlay(double timeFrom, double timeTo)
      {
         RTSPPlay playMsg = null;
         Range rangeHeader = null;

         // PLAY targets sessionURL, so it belongs after a DESCRIBE reply; its Session header comes
         // from AddBaseHeaders once a SETUP reply has been processed.
         playMsg = new RTSPPlay(sessionURL);

         AddBaseHeaders(playMsg);

         rangeHeader = new Range();
         // A timeTo of 0 leaves the range open: from 10 to 0 gives "10-", and from 10 to 20 gives
         // "10-20". Invariant culture writes 1.5 as "1.5" whatever the thread's culture.
         if (timeTo == 0)
            rangeHeader.Npt = timeFrom.ToString(CultureInfo.InvariantCulture) + "-";
         else
            rangeHeader.Npt = timeFrom.ToString(CultureInfo.InvariantCulture) + "-" + timeTo.ToString(CultureInfo.InvariantCulture);

         playMsg.AddBaseHeader(rangeHeader);

         AddAuthorization(playMsg, playMsg);

         return playMsg;
      }

      public RTSPTeardown CreateTeardown()
      {
         RTSPTeardown teardownMsg = null;

         // TEARDOWN carries the current Session ID but, unlike DESCRIBE, SETUP and PLAY, no
         // Authorization header.
         teardownMsg = new RTSPTeardown(sessionURL);

         AddBaseHeaders(teardownMsg);

         return teardownMsg;
      }

      public void SendOptions()
      {
         RTSPOptions optionsMsg = null;

         optionsMsg = new RTSPOptions(remoteURL_);

         AddBaseHeaders(optionsMsg);

         Send(optionsMsg);
      }

      public void SendDescribe()
      {
         RTSPDescribe describeMsg = null;

         describeMsg = CreateDescribe();

         Send(describeMsg);
      }

      public bool Start()
      {
         Thread dispatcherThread = null;

         // isRunning is set before either thread starts so both loops are entered; each thread
         // gets this manager as its start parameter.
         isRunning = true;

         receiverThread = new Thread(new ParameterizedThreadStart(ReceiverThreadProc));
         receiverThread.Name = "RTSP Receiver Thread";
         receiverThread.Start(this);

         dispatcherThread = new Thread(new ParameterizedThreadStart(DispatcherThreadProc));
         dispatcherThread.Name = "RTSP Callback Thread";
         dispatcherThread.Start(this);

         return true;
      }

      public void Stop()
      {
         isRunning = false;

         // The extra release wakes a dispatcher blocked in WaitOne so that it can see isRunning
         // false and leave its loop.
         receiveSemaphore.Release();

         // Closing the socket is what unblocks a receiver thread waiting in Receive.
         if (tcpSocket != null)
         {
            tcpSocket.Shutdown();
            tcpSocket.Close();
         }
         if (udpSocket != null)
            udpSocket.Dispose();
      }

      public bool Send(BaseMessage msg)
      {
         byte[] bytes = null;

         // Requests are recorded before their bytes go out, so a reply that arrives at once can
         // still be matched by FindRequest.
         if (msg.MessageType == MessageTypes.REQUEST)
            lock (requestList)
               requestList.Add((RTSPRequest)msg);

         // ASCII encoding turns any non-ASCII character into '?'.
         bytes = asciiEncoder.GetBytes(msg.ToString());

         if (isTcpConnection)
         {
            tcpSocket.Send(bytes);
         }
         else
         {
            udpSocket.Send(bytes, remoteEndpoint);
         }

         return true;
      }

      public uint GetTrackCount()
      {
         // Zero until a DESCRIBE reply with a video or audio control attribute has been processed.
         return (uint)trackList.Count;
      }

      public TrackInfo GetTrackInfo(uint index)
      {
         // An index at or above GetTrackCount makes the list throw ArgumentOutOfRangeException;
         // when both kinds of track are present, index 0 is video.
         return trackList[(int)index];
      }

      /// <summary>
      /// Returns the first recorded request whose CSeq number equals the response's. It returns
      /// null if the response has no CSeq or nothing matches, and skips requests without a CSeq. A
      /// 401 retry carries a fresh CSeq, so its reply matches the retry copy and not the first
      /// request.
      /// </summary>
      public RTSPRequest FindRequest(RTSPResponse msg)
      {
         CSeq messageSequence = null;
         RTSPRequest request = null;
         CSeq originalSequence = null;

         messageSequence = msg.GetCSeq();
         if (messageSequence == null)
            return null;

         lock (requestList)
         {
            foreach (RTSPRequest rtspRequest in requestList)
            {
               originalSequence = rtspRequest.GetCSeq();
               if (originalSequence == null)
                  continue;
               if (originalSequence.SequenceNumber == messageSequence.SequenceNumber)
               {
                  request = rtspRequest;
                  break;
               }
            }
         }

         return request;
      }

      public string UserAgentName
      {
         get
         {
            return userAgent_;
         }
         set
         {
            userAgent_ = value;
         }
      }

      public int AuthenticationAttempts
      {
         get
         {
            return authenticationAttempts;
         }
      }

      public int MaximumAuthenticationAttempts
      {
         get
         {
            return maxAuthenticationAttempts;
         }
         set
         {
            maxAuthenticationAttempts = value;
         }
      }

      public bool AutomaticAuthentication
      {
         get
         {
            return autoAuthenticate;
         }
         set
         {
            autoAuthenticate = value;
         }
      }

      /// <summary>
      /// Thread entry points are static and reach the instance through the start parameter.
      /// </summary>
      private static void ReceiverThreadProc(object obj)
      {
         RTSPManager receiver = obj as RTSPManager;

         receiver.ReceiverRun();
      }

      private static void DispatcherThreadProc(object obj)
      {
         RTSPManager dispatcher = obj as RTSPManager;

         dispatcher.DispatcherRun();
      }

      private void DispatcherRun()
      {
         RTSPMessage msg = null;

         while (isRunning)
         {
            // Each Release by the receiver stands for one queued message; Stop's extra Release may
            // find the list empty, and then the loop only rechecks isRunning.
            receiveSemaphore.WaitOne();

            msg = null;

            if (messageList.Count == 0)
               continue;

            lock (receiveMutex)
            {
               msg = messageList[0];
               messageList.RemoveAt(0);
            }

            // State is updated before the callbacks run, so a handler for a DESCRIBE reply already
            // sees the new tracks and one for a SETUP reply the new session ID.
            ProcessMessage(msg);

            // ProcessMessage acts only on responses, so requests from the server reach the
            // callback unchanged.
            if (msg.MessageType == MessageTypes.REQUEST &&
               OnRequestReceived != null &&
               msg != null && msg.Request != null)
            {
               OnRequestReceived(msg.Request);
            }

            if (msg.MessageType == MessageTypes.RESPONSE &&
               OnResponseReceived != null &&
               msg != null && msg.Response != null)
            {
               OnResponseReceived(msg.Response);
            }
         }
      }

      private void ReceiverRun()
      {
         byte[] bytes = null;
         int receivedBytes;
         RTSPMessage msg = null;
         string received = "";

         // A single read may hold several whole messages, which are parsed one by one; the text
         // of a message that has not all arrived is kept and the next read added to it.
         bytes = new byte[5000];

         while (isRunning)
         {
            // Each pass pauses 100 ms before its read, so data that arrives meanwhile waits in the
            // socket until then.
            Thread.Sleep(100);

            receivedBytes = 0;

            if (isTcpConnection)
            {
               receivedBytes = tcpSocket.Receive(bytes);
            }
            else
            {
               receivedBytes = udpSocket.Receive(bytes);
            }

            // A read of zero bytes adds nothing, and the loop goes round to check isRunning again.
            if (receivedBytes == 0)
               continue;

            // ASCII decoding gives one character per byte, so a Content-Length given in bytes can
            // be measured in characters here.
            received += asciiEncoder.GetString(bytes, 0, receivedBytes);

            while (received.Length != 0)
            {
               // For example, 60 characters of headers, the 4-character blank line and
               // Content-Length: 120 give 184; with only 150 characters received, the loop breaks
               // and the next read is appended.
               int length = FirstMessageLength(received);
               if (length > received.Length)
                  break;

               msg = new RTSPMessage();

               msg.Parse(received.Substring(0, length));
               received = received.Substring(length);

               lock (receiveMutex)
               {
                  messageList.Add(msg);

                  // Release comes after the add and inside the lock, so the dispatcher is never
                  // signalled before the message is in the list.
                  receiveSemaphore.Release();
               }
            }
         }
      }

      /// <summary>
      /// The length of the first message in text: its headers, the blank line (after CR LF or
      /// bare LF line ends, as the messages' parser takes both) and the body that its
      /// Content-Length gives; more than the text's length while any of them has not arrived.
      /// </summary>
      private static int FirstMessageLength(string text)
      {
         // The search stops at the first blank line, so blank lines inside a body never end the
         // headers early.
         Match blankLine = Regex.Match(text, "\r?\n\r?\n");
         if (!blankLine.Success)
            return text.Length + 1;

         int length = blankLine.Index + blankLine.Length;
         // The lines go through the messages' own header parser; other lines are kept by the
         // scratch message and dropped with it.
         RTSPResponse headers = new RTSPResponse();
         // Splitting on '\n' leaves any '\r' at the end of each line for ParseHeader to handle.
         // The start line is passed too and gives no ContentLength, and every Content-Length line
         // found adds to the length.
         foreach (string line in text.Substring(0, blankLine.Index).Split('\n'))
         {
            ContentLength contentLength = headers.ParseHeader(line) as ContentLength;
            if (contentLength != null)
               length += contentLength.Length;
         }
         return length;
      }

      /// <summary>
      /// Acts only on responses that can be tied to a sent request by CSeq; unmatched responses
      /// still reach the callback unchanged.
      /// </summary>
      private void ProcessMessage(RTSPMessage msg)
      {
         RTSPRequest originalRequest = null;

         if (msg.MessageType == MessageTypes.RESPONSE)
         {
            originalRequest = FindRequest(msg.Response);
            if (originalRequest != null)
            {
               if (msg.Response.ResponseLine.ResponseCode == 401)
               {
                  // Once the maximum number of attempts is reached, further challenges are neither
                  // kept nor answered, and the last kept challenge stays in use.
                  if (authenticationAttempts < maxAuthenticationAttempts)
                  {
                     // The challenge is kept even without automatic authentication, so later
                     // Create calls sign their requests when credentials are set. A 401 reply
                     // without this header stores null, and signing then stops.
                     authenticationHeader = (WwwAuth)msg.Response.FindHeader(HeaderTypes.WWWAUTH);
                     if (autoAuthenticate)
                     {
                        RTSPMessage newMessage = new RTSPMessage();
                        newMessage.Request = originalRequest;
                        newMessage.MessageType = MessageTypes.REQUEST;
                        // The original request stays in requestList with its old CSeq, so a copy
                        // is sent. The copy gets a fresh CSeq and an Authorization built from the
                        // new challenge, and Send records it so that its reply matches the copy.
                        RTSPMessage authenticatedMessage = newMessage.DeepCopy();
                        if (authenticatedMessage != null)
                        {
                           RTSPRequest authRequest = authenticatedMessage.Request;
                           if (authRequest != null)
                           {
                              authRequest.DeleteHeader(HeaderTypes.CSEQ);
                              authRequest.AddBaseHeader(GetNewSequence());
                              AddAuthorization(authRequest, authRequest);
                              Send(authRequest);
                              authenticationAttempts++;
                           }
                        }
                     }
                  }
               }

               // DESCRIBE and SETUP replies are parsed whatever their status code, 401 included.
               if (originalRequest.MethodType == MethodTypes.DESCRIBE)
               {
                  ParseDescribeReply(msg.Response);
               }

               if (originalRequest.MethodType == MethodTypes.SETUP)
               {
                  ParseSetupReply(msg.Response);
               }
            }
         }
      }

      /// <summary>
      /// Hands out 0, 1, 2 and so on; both AddBaseHeaders and the 401 retry draw from it, so every
      /// message built here takes the next number.
      /// </summary>
      private CSeq GetNewSequence()
      {
         CSeq seq = null;

         seq = new CSeq();
         seq.SequenceNumber = (int)seqNum_;
         seqNum_++;

         return seq;
      }

      private void AddUserAgent(BaseMessage msg)
      {
         UserAgent ua = null;

         ua = new UserAgent();

         // If UserAgentName was never set, the header gets a null name.
         ua.Name = userAgent_;

         msg.AddBaseHeader(ua);
      }

      private void AddBaseHeaders(BaseMessage msg)
      {
         Session session = null;

         msg.AddBaseHeader(GetNewSequence());
         AddUserAgent(msg);

         // Session is added only after a SETUP reply has given an ID, so OPTIONS, DESCRIBE and the
         // first SETUP go without one.
         if (sessionID != null && sessionID.Length > 0)
         {
            session = new Session();
            session.SessionID = sessionID;
            msg.AddBaseHeader(session);
         }
      }

      /// <summary>
      /// The header is built from the request's request line and added to message; every caller
      /// passes the same object as both.
      /// </summary>
      private void AddAuthorization(BaseMessage message, RTSPRequest request)
      {
         Authorization authHeader = null;

         if (!credentialsAvailable)
            return;
         if (authenticationHeader != null)
         {
            authHeader = new Authorization(authenticationHeader, request.RequestLine, username, password);
            message.AddBaseHeader(authHeader);
         }
      }

      private void ParseDescribeReply(RTSPResponse response)
      {
         ContentBase contentBase = null;
         SDPMessage sdpMessage = null;
         SDPAttribute controlAttr = null;
         URL mediaURL = null;
         SDPMedia videoMedia = null;
         SDPAttribute videoControl = null;
         TrackInfo ti = null;
         SDPMedia audioMedia = null;
         SDPAttribute audioControl = null;
         TrackInfo ti2 = null;

         // Content-Base sets sessionURL even when the reply has no body.
         contentBase = (ContentBase)response.FindHeader(HeaderTypes.CONTENT_BASE);
         if (contentBase != null)
         {
            sessionURL = contentBase.Url.Clone();
         }

         if (!response.hasContent)
            return;

         sdpMessage = response.Sdp;

         controlAttr = sdpMessage.FindAttribute("control");

         if (controlAttr != null &&
            controlAttr.KeyValue.Value != "*" &&
            controlAttr.KeyValue.Value != "" &&
            controlAttr.KeyValue.Value.IndexOf("//") != -1)
         {
            mediaURL = new URL(controlAttr.KeyValue.Value);
            sessionURL = mediaURL;
         }

         // Each reply gives at most one video and one audio track, video first, and a media
         // section counts only if it has its own control attribute. Each track gets its own copy
         // of sessionURL, so CreateSetup's path change stays with that track.
         videoMedia = sdpMessage.FindMedia("video");
         if (videoMedia != null)
         {
            videoControl = videoMedia.FindAttribute("control");
            if (videoControl != null)
            {
               ti = new TrackInfo();
               ti.mediaAttribute = videoMedia;
               ti.trackID = videoControl.KeyValue.Value;
               ti.aggreateURL = sessionURL.Clone();
               trackList.Add(ti);
            }
         }

         audioMedia = sdpMessage.FindMedia("audio");
         if (audioMedia != null)
         {
            audioControl = audioMedia.FindAttribute("control");
            if (audioControl != null)
            {
               ti2 = new TrackInfo();
               ti2.mediaAttribute = audioMedia;
               ti2.trackID = audioControl.KeyValue.Value;
               ti2.aggreateURL = sessionURL.Clone();
               trackList.Add(ti2);
            }
         }
      }

      private void ParseSetupReply(RTSPResponse response)
      {
         Session session = null;

         session = (Session)response.FindHeader(HeaderTypes.SESSION);
         // A reply without a Session header leaves any earlier session ID in place.
         if (session == null)
            return;

         sessionID = session.SessionID;
      }

      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            // The finally block disposes the delegate manager even when stopping the threads or
            // closing the sockets throws.
            try
            {
               ReleaseResources();
            }
            finally
            {
               delManager.Dispose();
            }
         }
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }
   }
}
