/*
 * Checks the RTSP message model: parsing replies and requests into typed headers and an SDP body,
 * printing them back character for character, and building requests and headers in code. It also
 * covers answering Basic and Digest challenges, URL handling and status lines. RTSPManagerTests
 * uses DescribeReply as its scripted server reply, so changing it changes what those tests feed
 * the manager.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using GarriTor.RTSP;
using Xunit;

public class RTSPMessageTests
{
    // As the GStreamer RTSP server sends a DESCRIBE reply, with CSeq moved after other headers.
    internal static string DescribeReply(int cseq, string contentBase = "rtsp://127.0.0.1:8554/test/", string sdp = SDPTests.Sdp) =>
        "RTSP/1.0 200 OK\r\nContent-Type: application/sdp\r\nContent-Base: " + contentBase + "\r\n" +
        "Server: GStreamer RTSP server\r\nDate: Mon, 14 Dec 2026 09:17:15 GMT\r\nCSeq: " + cseq + "\r\n" +
        "Content-Length: " + sdp.Length + "\r\n\r\n" + sdp;

    /// <summary>
    /// Lowercase hex MD5 of the ASCII bytes, the form that Digest response values use.
    /// </summary>
    static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(s))).ToLowerInvariant();

    [Fact]
    public void ParsesRequestsAndRepliesAndPrintsThemBack()
    {
        RTSPMessage reply = new RTSPMessage();
        string text = DescribeReply(3);
        Assert.True(reply.Parse(text));
        Assert.Equal(MessageTypes.RESPONSE, reply.MessageType);
        Assert.Equal(200, reply.Response.ResponseLine.ResponseCode);
        // CSeq is found even though it is the fifth header.
        Assert.Equal(3, reply.Response.GetCSeq().SequenceNumber);
        // Content-Base is held as a parsed URL, and its path keeps the trailing slash.
        Assert.Equal("/test/", ((ContentBase)reply.Response.FindHeader(HeaderTypes.CONTENT_BASE)).Url.Path);
        Assert.Equal(new DateTime(2026, 12, 14, 9, 17, 15, DateTimeKind.Utc),
            ((Date)reply.Response.FindHeader(HeaderTypes.DATE)).HttpTime);
        // The body after the blank line is parsed as SDP, and media lookups work on it directly.
        Assert.Equal("stream=1", reply.Response.Sdp.FindMedia("audio").FindAttribute("control").KeyValue.Value);
        // Printing reproduces the input exactly, including header order and the body, and a deep
        // copy prints the same.
        Assert.Equal(text, reply.ToString());
        Assert.Equal(text, reply.DeepCopy().ToString());

        string request = "SETUP rtsp://127.0.0.1:8554/test/stream=0 RTSP/1.0\r\nCSeq: 4\r\n" +
            "Transport: RTP/AVP;unicast;client_port=5000-5001\r\nSession: abc;timeout=60\r\nX-Extra: 1\r\n\r\n";
        RTSPMessage setup = new RTSPMessage();
        Assert.True(setup.Parse(request));
        // The method name selects a request subclass.
        Assert.IsType<RTSPSetup>(setup.Request);
        Assert.Equal(MethodTypes.SETUP, setup.Request.MethodType);
        Assert.Equal("5000-5001", ((Transport)setup.Request.FindHeader(HeaderTypes.TRANSPORT)).Client_port);
        Assert.Equal(60, ((Session)setup.Request.FindHeader(HeaderTypes.SESSION)).TimeoutSeconds);
        // The unknown X-Extra header is kept and printed back in its place.
        Assert.Equal(request, setup.ToString());
        Assert.Equal(request, setup.DeepCopy().ToString());
        RTSPMessage announce = new RTSPMessage();
        Assert.True(announce.Parse("ANNOUNCE rtsp://a/b RTSP/1.0\r\nCSeq: 1\r\n\r\n"));
        Assert.Equal(MethodTypes.ANNOUNCE, announce.Request.MethodType);
        // An unknown method makes Parse return false.
        Assert.False(new RTSPMessage().Parse("FETCH rtsp://a/b RTSP/1.0\r\n\r\n"));
    }

    [Fact]
    public void RequestsAndHeadersBuiltInCodePrint()
    {
        URL url = new URL("rtsp://10.1.2.3:8554/live");
        // A request built from a URL alone prints only its request line and the blank line, with
        // no CSeq or other headers.
        Assert.Equal("DESCRIBE rtsp://10.1.2.3:8554/live RTSP/1.0\r\n\r\n", new RTSPDescribe(url).ToString());
        Assert.Equal("ANNOUNCE rtsp://10.1.2.3:8554/live RTSP/1.0\r\n\r\n", new RTSPAnnounce(url).ToString());
        Assert.StartsWith("OPTIONS ", new RTSPOptions(url).ToString());
        Assert.StartsWith("PLAY ", new RTSPPlay(url).ToString());
        Assert.StartsWith("RECORD ", new RTSPRecord(url).ToString());
        Assert.StartsWith("SETUP ", new RTSPSetup(url).ToString());
        Assert.StartsWith("TEARDOWN ", new RTSPTeardown(url).ToString());

        Assert.Equal("CSeq: 7\r\n", new CSeq { SequenceNumber = 7 }.ToString());
        Assert.Equal("Session: abc\r\n", new Session { SessionID = "abc" }.ToString());
        // Session prints ;timeout only when TimeoutSeconds is set.
        Assert.Equal("Session: abc;timeout=30\r\n", new Session { SessionID = "abc", TimeoutSeconds = 30 }.ToString());
        // Transport supplies RTP/AVP;unicast itself; only client_port is given.
        Assert.Equal("Transport: RTP/AVP;unicast;client_port=5000-5001\r\n", new Transport { Client_port = "5000-5001" }.ToString());
        Assert.Equal("Range: npt=0-\r\n", new GarriTor.RTSP.Range { Npt = "0-" }.ToString());
        // Accept defaults to application/sdp.
        Assert.Equal("Accept: application/sdp\r\n", new Accept().ToString());
        Assert.Equal("User-Agent: GarriTor\r\n", new UserAgent { Name = "GarriTor" }.ToString());
    }

    [Fact]
    public void AuthorizationAnswersChallenges()
    {
        RequestHeader line = new RequestHeader();
        Assert.True(line.Parse("DESCRIBE rtsp://127.0.0.1:8554/test RTSP/1.0"));

        WwwAuth basic = new WwwAuth();
        Assert.True(basic.Parse("Basic realm=\"GStreamer RTSP Server\""));
        // Basic answers with the Base64 of user:password, and the realm does not appear.
        Assert.Equal("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("u:p")) + "\r\n",
            new Authorization(basic, line, "u", "p").ToString());

        WwwAuth digest = new WwwAuth();
        Assert.True(digest.Parse("Digest realm=\"GStreamer RTSP Server\", nonce=\"cfe5eae69ccaee85\""));
        Assert.Equal(("GStreamer RTSP Server", "cfe5eae69ccaee85"), (digest.Realm, digest.Nonce));
        // HA1 comes from the user, realm and password, HA2 from the method and URI of the request
        // line, and the two are joined around the nonce and hashed.
        string expected = Md5(Md5("u:GStreamer RTSP Server:p") + ":cfe5eae69ccaee85:" + Md5("DESCRIBE:rtsp://127.0.0.1:8554/test"));
        Authorization auth = new Authorization(digest, line, "u", "p");
        Assert.Equal(expected, auth.GenerateResponse());

        Authorization parsed = new Authorization();
        // The printed header, less its name, parses back to the same user, URI and response.
        Assert.True(parsed.Parse(auth.ToString().Substring("Authorization: ".Length)));
        Assert.Equal(("u", "rtsp://127.0.0.1:8554/test", expected), (parsed.Username, parsed.URI, parsed.Response));
        // A Negotiate challenge is refused.
        Assert.False(new WwwAuth().Parse("Negotiate abc"));

        // Printed challenges read back; the raw digest keeps its bytes above 127.
        WwwAuth printed = new WwwAuth();
        Assert.True(printed.Parse(basic.ToString().Substring("WWW-Authenticate: ".Length)));
        Assert.Equal("GStreamer RTSP Server", printed.Realm);
        // ToMD5 returns the 16 digest bytes as chars, one byte per char, so turning each char back
        // into a byte must give the MD5 hash.
        Assert.Equal(MD5.HashData(Encoding.ASCII.GetBytes("a")), Array.ConvertAll(ParserHelper.ToMD5("a").ToCharArray(), c => (byte)c));
    }

    [Fact]
    public void UrlsAndResponseLines()
    {
        URL url = new URL("rtsp://camera.local:8554/a/b");
        Assert.Equal(("rtsp", "camera.local", 8554, "/a/b"), (url.UriScheme, url.Address, url.Port, url.Path));
        URL bare = new URL("rtspu://10.0.0.1");
        // Without a port, Port is -1; without a path, Path is empty; printing leaves out both.
        Assert.Equal((-1, ""), (bare.Port, bare.Path));
        Assert.Equal("rtspu://10.0.0.1", bare.ToString());
        Assert.False(new URL().Parse("not a url"));
        URL copy = url.Clone();
        copy.AddPathElement("trackID=1");
        // AddPathElement adds the slash itself, and the clone is separate, so the original path is
        // unchanged.
        Assert.Equal("rtsp://camera.local:8554/a/b/trackID=1", copy.ToString());
        Assert.Equal("/a/b", url.Path);

        Assert.Equal("RTSP/1.0 454 Session Not Found\r\n", ResponseHeader.Create(454).ToString());
        // A code with no known reason phrase gives an empty string.
        Assert.Equal("", ResponseHeader.GetResponseCodeText(999));
    }

    [Fact]
    public void HeaderLookupBodySplitAndGenericHeaders()
    {
        RTSPResponse reply = new RTSPResponse();
        Assert.True(reply.Parse("RTSP/1.0 401 Unauthorized\r\nSERVER: x\r\ncseq: 2\r\nX-Custom: a:b\r\n" +
            "WWW-Authenticate: Digest realm=\"r\", nonce=\"n\"\r\nExpires: soon\r\n\r\n"));
        // Header names match regardless of case, so cseq and SERVER are both recognised.
        Assert.Equal(2, reply.GetCSeq().SequenceNumber);
        Assert.Equal("x", ((Server)reply.FindHeader(HeaderTypes.SERVER)).Content);
        Assert.Equal("n", ((WwwAuth)reply.FindHeader(HeaderTypes.WWWAUTH)).Nonce);
        // A date that does not parse drops the header.
        Assert.Null(reply.FindHeader(HeaderTypes.EXPIRES));
        // Only X-Custom counts as generic: Server, CSeq and WWW-Authenticate become typed headers,
        // and the dropped Expires is not counted.
        Assert.Equal(1, reply.GenericHeaderCount);
        // A generic header splits at its first colon and keeps the space after it, so the value is
        // " a:b".
        Assert.Equal(("X-Custom", " a:b"), (reply[0].HeaderName, reply[0].HeaderValue));
        // With no body there is no content and no SDP.
        Assert.False(reply.hasContent);
        Assert.Null(reply.Sdp);

        RTSPResponse withBody = new RTSPResponse();
        Assert.True(withBody.Parse(DescribeReply(1)));
        Assert.True(withBody.hasContent);
        Assert.Equal(SDPTests.Sdp, withBody.Sdp.ToString());

        RTSPResponse bareLf = new RTSPResponse();
        Assert.True(bareLf.Parse(DescribeReply(1).Replace("\r\n", "\n")));
        // Bare LF line ends parse the same way in both the headers and the body.
        Assert.Equal(1, bareLf.GetCSeq().SequenceNumber);
        Assert.Equal("stream=1", bareLf.Sdp.FindMedia("audio").FindAttribute("control").KeyValue.Value);
    }
}
