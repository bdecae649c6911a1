/*
 * Checks SDPMessage and SDPAttribute: parsing the session description a DESCRIBE reply carries,
 * finding attributes at session and media level, and printing back what was parsed. It also covers
 * how attribute text splits into a key, a value and a list of key-value pairs. The Sdp constant is
 * shared with the RTSP tests as the body of their scripted replies.
 */
using GarriTor.SDP;
using Xunit;

public class SDPTests
{
    // As the GStreamer RTSP server sends it in a DESCRIBE reply.
    internal const string Sdp =
        "v=0\r\no=- 1554932343466861022 1 IN IP4 127.0.0.1\r\ns=Session streamed with GStreamer\r\n" +
        "i=rtsp-server\r\nt=0 0\r\na=tool:GStreamer\r\na=type:broadcast\r\na=control:*\r\na=range:npt=now-\r\n" +
        "m=video 0 RTP/AVP 96\r\nc=IN IP4 0.0.0.0\r\nb=AS:2097\r\na=rtpmap:96 H264/90000\r\na=framerate:10\r\n" +
        "a=fmtp:96 packetization-mode=1;sprop-parameter-sets=Z0LAFdoKEflwFqDAwNSgAAADACAAAAMCkeLF1A==,aM48gA==;profile-level-id=42c015;level-asymmetry-allowed=1\r\n" +
        "a=control:stream=0\r\na=ts-refclk:local\r\na=mediaclk:sender\r\na=ssrc:1770960172 cname:user1273849791@host-ca500812\r\n" +
        "m=audio 0 RTP/AVP 0\r\nc=IN IP4 0.0.0.0\r\nb=AS:64\r\na=rtpmap:0 PCMU/8000\r\na=control:stream=1\r\n" +
        "a=ts-refclk:local\r\na=mediaclk:sender\r\na=ssrc:2348317239 cname:user1273849791@host-ca500812\r\n";

    [Fact]
    public void ParsesAndFindsAttributesAndMedia()
    {
        SDPMessage sdp = new SDPMessage();
        Assert.True(sdp.Parse(Sdp));
        // The session-level control is *, apart from each media section's own control.
        Assert.Equal("*", sdp.FindAttribute("control").KeyValue.Value);
        Assert.Equal("stream=0", sdp.FindMedia("video").FindAttribute("control").KeyValue.Value);
        Assert.Equal("stream=1", sdp.FindMedia("audio").FindAttribute("control").KeyValue.Value);
        Assert.Equal("Z0LAFdoKEflwFqDAwNSgAAADACAAAAMCkeLF1A==,aM48gA==",
            sdp.FindMedia("video").FindAttribute("fmtp").FindKeyValue("sprop-parameter-sets").Value);
        Assert.Null(sdp.FindMedia("text"));
        // rtpmap appears only inside media sections, so a session-level lookup does not find it.
        Assert.Null(sdp.FindAttribute("rtpmap"));
    }

    [Fact]
    public void PrintsWhatItParsed()
    {
        SDPMessage sdp = new SDPMessage();
        Assert.True(sdp.Parse(Sdp));
        Assert.Equal(Sdp, sdp.ToString());
        Assert.Equal("a=control:trackID=1\r\n", SDPAttribute.CreateKeyValue("control", "trackID=1").ToString());
        Assert.Equal("b=AS:128\r\n", new SDPBandwidth { Modifier = "AS", Value = "128" }.ToString());
        Assert.Equal("c=IN IP4 10.0.0.1\r\n", new SDPConnection { NetworkType = "IN", AddressType = "IP4", Address = "10.0.0.1" }.ToString());
        Assert.Equal("e=a@b.c\r\n", new SDPEmail { EmailAddress = "a@b.c" }.ToString());
        Assert.Equal("i=title\r\n", new SDPInfo { Title = "title" }.ToString());
        // A single line that is not in type=value form makes the whole parse fail.
        Assert.False(new SDPMessage().Parse("v=0\r\nnot a line\r\n"));
    }

    [Fact]
    public void AttributeRules()
    {
        SDPAttribute a = new SDPAttribute();
        // Key and value split at the colon, and the value ends at the first space. The rest splits
        // on ; into pairs at their first =, with spaces trimmed, and c is kept without a value.
        a.Parse("fmtp:96 a=1; b=x=y;c\r\n");
        Assert.False(a.IsProperty);
        Assert.Equal(("fmtp", "96"), (a.KeyValue.Key, a.KeyValue.Value));
        Assert.Equal(new[] { "a", "b", "c" }, a.KeyValueList.ConvertAll(kv => kv.Key).ToArray());
        Assert.Equal("x=y", a.FindKeyValue("b").Value);
        // Printing joins the pairs with ; and no spaces, and drops the line end.
        Assert.Equal("a=fmtp:96 a=1;b=x=y;c\r\n", a.ToString());

        SDPAttribute property = new SDPAttribute();
        property.Parse("recvonly:");
        Assert.True(property.IsProperty);
        // An empty value after the colon and no colon at all both give a property, printed as
        // a=name.
        Assert.Equal("a=recvonly\r\n", property.ToString());
        property = new SDPAttribute();
        property.Parse("sendonly");
        Assert.True(property.IsProperty);
        Assert.Equal("a=sendonly\r\n", property.ToString());

        SDPAttribute x = new SDPAttribute();
        x.Parse("x-custom:one two;three");
        // The x-custom value is kept whole, spaces and ; included, and no pair list is built.
        Assert.Equal("one two;three", x.KeyValue.Value);
        Assert.Empty(x.KeyValueList);

        SDPAttribute dup = new SDPAttribute();
        dup.Parse("k:v p=1;P=2;p=3");
        // With repeated keys the first match wins, and lookups are case-sensitive, so P is a
        // separate key.
        Assert.Equal("1", dup.FindKeyValue("p").Value);
        Assert.Equal("2", dup.FindKeyValue("P").Value);
        // A key that is absent gives null.
        Assert.Null(dup.FindKeyValue("q"));
    }
}
