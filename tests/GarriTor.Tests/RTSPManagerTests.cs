/*
 * Drives RTSPManager against a loopback TCP server that the test runs itself, and once against a
 * UDP socket, checking the requests it writes and how it handles replies. Each test calls Connect
 * and makes the manager send. Request then reads the raw request text, Answer writes a scripted
 * reply, and NextReply takes the parsed reply from the queue that the response callback fills.
 * Request and Answer share one accepted stream and a buffer of unread text, so requests must be
 * read in the order they were sent.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GarriTor.RTSP;
using Xunit;

public class RTSPManagerTests : IDisposable
{
    // A loopback server: it reads each request the client sends and answers with the text given.
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Filled by the manager's OnResponseReceived callback. NextReply takes from it with a timeout,
    /// so a reply that never arrives fails the test instead of blocking.
    /// </summary>
    readonly BlockingCollection<RTSPResponse> replies = new BlockingCollection<RTSPResponse>();
    NetworkStream stream;
    /// <summary>
    /// Holds text already read past the end of the last request, for the next call to Request, as
    /// when two requests arrive in one read.
    /// </summary>
    string pending = "";
    RTSPManager manager;

    /// <summary>
    /// The listener binds port 0, so the URL uses the port the system chose.
    /// </summary>
    string Url => "rtsp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/test";

    RTSPManager Connect(string url)
    {
        manager = new RTSPManager();
        // The callback is set before Start, so it is in place for the first reply.
        manager.OnResponseReceived = r => replies.Add(r);
        Assert.True(manager.Init("127.0.0.1", 0, url));
        manager.Start();
        return manager;
    }

    string Request()
    {
        if (stream == null)
        {
            // The manager's connection is accepted on the first request the test reads, and the
            // stream is then reused.
            TcpClient peer = listener.AcceptTcpClient();
            // A 5-second timeout makes a missing request throw instead of hanging the test.
            peer.ReceiveTimeout = 5000;
            stream = peer.GetStream();
        }
        byte[] buffer = new byte[5000];
        while (!pending.Contains("\r\n\r\n"))
            pending += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer));
        // A request ends at the first blank line, and the + 4 keeps the CR LF CR LF in the
        // returned text. Anything after it stays in pending for the next call.
        int end = pending.IndexOf("\r\n\r\n") + 4;
        string request = pending.Substring(0, end);
        pending = pending.Substring(end);
        return request;
    }

    void Answer(string text) => stream.Write(Encoding.ASCII.GetBytes(text));

    static string Reply(string cseq, string headers = "") =>
        "RTSP/1.0 200 OK\r\nServer: test\r\n" + headers + "CSeq: " + cseq + "\r\n\r\n";

    /// <summary>
    /// Returns the text after "Name: " on the first matching line, or null. The match is
    /// case-sensitive and needs exactly one space after the colon.
    /// </summary>
    static string Header(string request, string name)
    {
        foreach (string line in request.Split("\r\n"))
            if (line.StartsWith(name + ": "))
                return line.Substring(name.Length + 2);
        return null;
    }

    RTSPResponse NextReply()
    {
        // Fails the test if no reply reaches the callback within 5 seconds.
        Assert.True(replies.TryTake(out RTSPResponse reply, 5000));
        return reply;
    }

    public RTSPManagerTests() => listener.Start();

    public void Dispose()
    {
        manager?.Dispose();
        listener.Stop();
    }

    void Describe(RTSPManager rtsp, string sdp = SDPTests.Sdp)
    {
        rtsp.SendDescribe();
        // The reply echoes the request's CSeq and sets Content-Base to the session URL plus a
        // trailing slash.
        Answer(RTSPMessageTests.DescribeReply(int.Parse(Header(Request(), "CSeq")), Url + "/", sdp));
        Assert.Equal(200, NextReply().ResponseLine.ResponseCode);
    }

    [Fact]
    public void OptionsAndDescribeFindTheTracks()
    {
        RTSPManager rtsp = Connect(Url);
        rtsp.SendOptions();
        rtsp.SendDescribe();
        string options = Request(), describe = Request();
        Assert.StartsWith("OPTIONS " + Url + " RTSP/1.0\r\n", options);
        Assert.StartsWith("DESCRIBE " + Url + " RTSP/1.0\r\n", describe);
        // CSeq starts at 0 and rises by one with each request.
        Assert.Equal(("0", "1"), (Header(options, "CSeq"), Header(describe, "CSeq")));
        Assert.Equal("application/sdp", Header(describe, "Accept"));
        // Both replies in one write: each must still reach the callback.
        Answer(Reply("0") + RTSPMessageTests.DescribeReply(1));
        Assert.Equal(200, NextReply().ResponseLine.ResponseCode);
        Assert.Equal(200, NextReply().ResponseLine.ResponseCode);
        Assert.Equal(2u, rtsp.GetTrackCount());
        // The track IDs come from each media section's a=control value in the SDP.
        Assert.Equal(("stream=0", "video"), (rtsp.GetTrackInfo(0).trackID, rtsp.GetTrackInfo(0).mediaAttribute.MediaType));
        Assert.Equal(("stream=1", "audio"), (rtsp.GetTrackInfo(1).trackID, rtsp.GetTrackInfo(1).mediaAttribute.MediaType));
    }

    [Fact]
    public void SetupKeepsTheSessionForLaterRequests()
    {
        RTSPManager rtsp = Connect(Url);
        Describe(rtsp);
        rtsp.Send(rtsp.CreateSetup(rtsp.GetTrackInfo(0), 5000));
        string setup = Request();
        // The SETUP URL is Content-Base plus the track's control value, that is Url/ plus
        // stream=0.
        Assert.StartsWith("SETUP " + Url + "/stream=0 RTSP/1.0", setup);
        // client_port is the port given and the one after it, 5000-5001.
        Assert.Equal("RTP/AVP;unicast;client_port=5000-5001", Header(setup, "Transport"));
        Assert.Null(Header(setup, "Session"));
        Answer(Reply(Header(setup, "CSeq"), "Session: abc123;timeout=60\r\n"));
        NextReply();
        rtsp.Send(rtsp.CreateSetup(rtsp.GetTrackInfo(1), 5002));
        // The session ID from the SETUP reply is sent on later requests without its ;timeout=60
        // part.
        Assert.Equal("abc123", Header(Request(), "Session"));
        rtsp.Send(rtsp.CreatePlay(0, 0));
        string play = Request();
        // CreatePlay(0, 0) gives an open range, npt=0-, while ReplyHandlingRules shows 1.5 and 3
        // giving npt=1.5-3.
        Assert.Equal(("abc123", "npt=0-"), (Header(play, "Session"), Header(play, "Range")));
        rtsp.Send(rtsp.CreateTeardown());
        Assert.Equal("abc123", Header(Request(), "Session"));
    }

    [Fact]
    public void ChallengeIsAnsweredWithAuthorization()
    {
        RTSPManager rtsp = Connect(Url);
        rtsp.SetCredentials("u", "p");
        rtsp.AutomaticAuthentication = true;
        rtsp.SendDescribe();
        string first = Request();
        Assert.Null(Header(first, "Authorization"));
        // A Digest challenge without qop. The manager must retry by itself because
        // AutomaticAuthentication is on.
        Answer("RTSP/1.0 401 Unauthorized\r\nCSeq: 0\r\nWWW-Authenticate: Digest realm=\"r\", nonce=\"n1\"\r\n\r\n");
        Assert.Equal(401, NextReply().ResponseLine.ResponseCode);
        string retry = Request();
        Assert.StartsWith("DESCRIBE " + Url + " RTSP/1.0", retry);
        // The retry is a new request, so CSeq moves from 0 to 1.
        Assert.Equal("1", Header(retry, "CSeq"));
        static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(s))).ToLowerInvariant();
        // Digest without qop: the MD5 of user:realm:password, the nonce and the MD5 of method:uri
        // are joined with colons and hashed again.
        string response = Md5(Md5("u:r:p") + ":n1:" + Md5("DESCRIBE:" + Url));
        Assert.Equal($"Digest username=\"u\", realm=\"r\", nonce=\"n1\", uri=\"{Url}\", response=\"{response}\"", Header(retry, "Authorization"));
        Answer(RTSPMessageTests.DescribeReply(1));
        Assert.Equal(200, NextReply().ResponseLine.ResponseCode);
        Assert.Equal(2u, rtsp.GetTrackCount());
        // One challenge was answered, so one authentication attempt is counted.
        Assert.Equal(1, rtsp.AuthenticationAttempts);
    }

    [Fact]
    public void RtspuSendsAndReceivesDatagrams()
    {
        using UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        server.Client.ReceiveTimeout = 5000;
        RTSPManager rtsp = Connect("rtspu://127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port + "/test");
        rtsp.SendOptions();
        IPEndPoint client = null;
        // Receive fills client with the manager's local endpoint; the reply is sent there, and the
        // endpoint is bound again below.
        string options = Encoding.ASCII.GetString(server.Receive(ref client));
        Assert.StartsWith("OPTIONS rtspu://", options);
        byte[] reply = Encoding.ASCII.GetBytes(Reply(Header(options, "CSeq")));
        server.Send(reply, reply.Length, client);
        Assert.Equal(200, NextReply().ResponseLine.ResponseCode);
        // Stop closes the socket, which ends the receiver's wait and frees the port.
        rtsp.Stop();
        // Binding a new socket to that endpoint throws if the manager still holds it, so the test
        // fails unless Stop released the port.
        new UdpClient(client).Dispose();
    }

    [Fact]
    public void ReplyHandlingRules()
    {
        RTSPManager rtsp = Connect(Url + "/");
        // A reply whose CSeq matches no request is passed on but not taken as a DESCRIBE reply.
        rtsp.SendDescribe();
        Request();
        // CSeq 7 matches no request that was sent.
        Answer(RTSPMessageTests.DescribeReply(7));
        NextReply();
        Assert.Equal(0u, rtsp.GetTrackCount());
        // A 404 to DESCRIBE gives no tracks.
        rtsp.SendDescribe();
        Answer("RTSP/1.0 404 Not Found\r\nCSeq: " + Header(Request(), "CSeq") + "\r\n\r\n");
        Assert.Equal(404, NextReply().ResponseLine.ResponseCode);
        Assert.Equal(0u, rtsp.GetTrackCount());
        // Content-Base replaces the session URL; PLAY goes to it.
        Describe(rtsp);
        // The times are written with a point under a culture whose decimal separator is a comma.
        CultureInfo culture = CultureInfo.CurrentCulture, comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        // The culture is restored right after CreatePlay, so only the building of the range runs
        // under the comma culture.
        CultureInfo.CurrentCulture = comma;
        rtsp.Send(rtsp.CreatePlay(1.5, 3));
        CultureInfo.CurrentCulture = culture;
        string play = Request();
        Assert.StartsWith("PLAY " + Url + "/ RTSP/1.0", play);
        Assert.Equal("npt=1.5-3", Header(play, "Range"));
        // An absolute session control replaces it too, and the tracks' URLs start from it.
        Describe(rtsp, SDPTests.Sdp.Replace("a=control:*", "a=control:rtsp://127.0.0.1:1/agg"));
        rtsp.Send(rtsp.CreateTeardown());
        Assert.StartsWith("TEARDOWN rtsp://127.0.0.1:1/agg RTSP/1.0", Request());
        // Index 3 is the second track of this DESCRIBE, because the earlier successful DESCRIBE
        // added tracks 0 and 1; tracks are appended, not replaced.
        Assert.Equal("rtsp://127.0.0.1:1/agg", rtsp.GetTrackInfo(3).aggreateURL.ToString());
        // A reply that arrives in two reads is parsed whole, with CR LF or bare LF line ends.
        foreach (string lineEnd in new[] { "\r\n", "\n" })
        {
            rtsp.SendDescribe();
            string sdp = SDPTests.Sdp.Replace("\r\n", lineEnd);
            string reply = RTSPMessageTests.DescribeReply(int.Parse(Header(Request(), "CSeq")), Url + "/", sdp).Replace("\r\n", lineEnd);
            // The pause lets the first 100 characters arrive by themselves, so the manager must
            // hold a partial reply until the rest comes.
            Answer(reply.Substring(0, 100));
            Thread.Sleep(300);
            Answer(reply.Substring(100));
            Assert.Equal(200, NextReply().ResponseLine.ResponseCode);
        }
        // The unmatched and 404 replies add no tracks, and each of the four matched DESCRIBE
        // replies adds 2, giving 8.
        Assert.Equal(8u, rtsp.GetTrackCount());
    }
}
