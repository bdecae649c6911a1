/*
 * Parses and writes single RTSP header lines. Each class derives from BaseHeader, tags itself with
 * a HeaderTypes value in its constructor, reads one received line in Parse and writes the header
 * back out in ToString. The Parse methods pull values with ParserHelper token and key searches,
 * and most of them restart the search offset for each key so parameter order does not matter.
 * Authorization also builds outgoing Basic or Digest credentials from a challenge and a request
 * line, and it computes the response again on every ToString. Every Parse here returns true
 * whatever the input, except Authorization, which reports an unknown scheme or a missing Digest
 * field with false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;

namespace GarriTor.RTSP
{
    /// <summary>
    /// Holds the three space-separated parts of a request line; for example "OPTIONS * RTSP/1.0"
    /// parses to method OPTIONS, URL * and version RTSP/1.0, and is written back in the same order.
    /// </summary>
    public class RequestHeader : BaseHeader
    {
        private string methodType_;
        private URL requestURL_;
        private string version_;

        public RequestHeader()
        {
            // Tags the instance as a request line; every header class sets its own HeaderTypes
            // value in its constructor the same way.
            HeaderType = HeaderTypes.REQUESTLINE;
        }

        public override string ToString()
        {
            // No header name is written, because a request line is just method, URL and version
            // joined by single spaces and ended with the terminator.
            return string.Format("{0} {1} {2}{3}", this.methodType_, this.requestURL_, this.version_, ParserHelper.CarriageReturnLineFeed);
        }

        /// <summary>
        /// U1 marshals the bool result as a single byte when Parse is called through interop;
        /// managed callers see an ordinary bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            // Terminators are removed first so they do not end up inside the version token.
            line = ParserHelper.stripStringFromTerminationCharacters(line);
            // One offset is shared by the three reads, so tokens are taken strictly in order;
            // anything after the third token is ignored and Parse returns true even for a short
            // line.
            int offset = 0;
            this.methodType_ = ParserHelper.NextStringByToken(line, ref offset, " ");
            // The second token is wrapped in a URL right away, so URL parsing happens here during
            // Parse.
            this.requestURL_ = new URL(ParserHelper.NextStringByToken(line, ref offset, " "));
            this.version_ = ParserHelper.NextStringByToken(line, ref offset, " ");
            return true;
        }

        public string MethodName
        {
            get
            {
                return this.methodType_;
            }
            set
            {
                this.methodType_ = value;
            }
        }

        public URL RequestURL
        {
            get
            {
                return this.requestURL_;
            }
            set
            {
                this.requestURL_ = value;
            }
        }

        public string Version
        {
            get
            {
                return this.version_;
            }
            set
            {
                this.version_ = value;
            }
        }
    }

    /// <summary>
    /// Carries credentials for either the Basic or the Digest scheme, chosen by AuthType_. Parse
    /// fills fields from a received header and ToString builds an outgoing one, and the two use
    /// different fields: ToString computes the response from password_ and method_ and never reads
    /// response_.
    /// </summary>
    public class Authorization : BaseHeader
        // http://tools.ietf.org/html/rfc2617
    {
        private AuthenticationTypes AuthType_;
        private string realm_;
        private string nonce_;
        private string uri_;
        /// <summary>
        /// Filled only by Parse; the outgoing header always uses a freshly generated value instead.
        /// </summary>
        private string response_;
        private string username_;
        /// <summary>
        /// Never written out; it only feeds GenerateResponse.
        /// </summary>
        private string password_;
        /// <summary>
        /// Set by the challenge constructor or the Method property; Parse leaves it unchanged.
        /// </summary>
        private string method_;

        public Authorization()
        {
            HeaderType = HeaderTypes.AUTHORIZATION;
        }

        /// <summary>
        /// Answers a challenge: the scheme, realm and nonce come from it, the uri and method from
        /// the request line of the request that is to carry this header.
        /// </summary>
        public Authorization(WwwAuth challenge, RequestHeader requestLine, string username, string password) : this()
        {
            this.AuthType_ = challenge.AuthenticationType;
            this.realm_ = challenge.Realm;
            this.nonce_ = challenge.Nonce;
            // The uri and method are copied here, so later edits to requestLine do not change the
            // response computed at ToString time.
            this.uri_ = requestLine.RequestURL.ToString();
            this.method_ = requestLine.MethodName;
            this.username_ = username;
            this.password_ = password;
        }

        public override string ToString()
        {
            StringBuilder result = null;

            // Any type other than BASIC, including UNKNOWN, takes the Digest branch.
            if (this.AuthType_ == AuthenticationTypes.BASIC)
            {
                result = new StringBuilder("Authorization: ");
                result.AppendFormat("{0} {1}{2}", "Basic", this.GenerateResponse(), ParserHelper.CarriageReturnLineFeed);
            }
            else
            {
                result = new StringBuilder("Authorization: ");
                // Digest parameters are written in a fixed order (username, realm, nonce, uri,
                // response), each value quoted, so a changed password or nonce takes effect on the
                // next call.
                result.AppendFormat("{0} ", "Digest");
                result.AppendFormat("username={0}, ", ParserHelper.Quote(this.username_));
                result.AppendFormat("realm={0}, ", ParserHelper.Quote(this.realm_));
                result.AppendFormat("nonce={0}, ", ParserHelper.Quote(this.nonce_));
                result.AppendFormat("uri={0}, ", ParserHelper.Quote(this.uri_));
                result.AppendFormat("response={0}", ParserHelper.Quote(this.GenerateResponse()));
                result.AppendFormat("{0}", ParserHelper.CarriageReturnLineFeed);
            }

            return result.ToString();
        }

        /// <summary>
        /// Derives the credential value from the stored fields. For Basic, user "a" and password
        /// "b" give the string "a:b", which is passed to EncodeTo64. For Digest, HA1 is ToMD5Hex of
        /// "user:realm:password", HA2 is ToMD5Hex of "method:uri", and the result is ToMD5Hex of
        /// "HA1:nonce:HA2", so changing any of those six inputs changes the output.
        /// </summary>
        public string GenerateResponse()
        {
            string resp = null;
            string hash = null;
            string ha2 = null;

            if (this.AuthType_ == AuthenticationTypes.BASIC)
            {
                resp = ParserHelper.EncodeTo64(string.Format("{0}:{1}", this.username_, this.password_));
            }
            else
            {
                hash = string.Format("{0}:{1}:{2}", this.username_, this.realm_, this.password_);
                ha2 = string.Format("{0}:{1}", this.method_, this.uri_);
                resp = ParserHelper.ToMD5Hex(string.Format("{0}:{1}:{2}", ParserHelper.ToMD5Hex(hash), this.nonce_, ParserHelper.ToMD5Hex(ha2)));
            }

            return resp;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            string buffer = null;
            string scheme = null;
            // The line is stripped and trimmed so the scheme token starts at the first character.
            buffer = ParserHelper.stripStringFromTerminationCharacters(line);
            buffer = buffer.Trim();
            int startIndx = 0;
            // The scheme is the text before the first space; comparing ToUpper values makes
            // "basic", "Basic" and "BASIC" equivalent.
            scheme = ParserHelper.NextStringByToken(buffer, ref startIndx, " ");
            if (scheme.ToUpper() == "BASIC")
            {
                this.AuthType_ = AuthenticationTypes.BASIC;
            }
            else if (scheme.ToUpper() == "DIGEST")
            {
                this.AuthType_ = AuthenticationTypes.DIGEST;
            }
            else
            {
                // An unrecognised scheme leaves every other field untouched and reports failure.
                this.AuthType_ = AuthenticationTypes.UNKNOWN;
                return false;
            }

            if (this.AuthType_ == AuthenticationTypes.BASIC)
            {
                // For Basic, the text after the scheme up to NewLine is stored as the
                // still-encoded response; username and password are not recovered from it.
                this.response_ = ParserHelper.NextStringByToken(buffer, ref startIndx, Environment.NewLine);
                return true;
            }

            // Http.Digest
            startIndx = 0;
            // Realm, nonce and uri are each searched from the start of the line, so they may
            // appear in any order. A missing key returns false immediately, leaving the fields
            // found before it already overwritten.
            this.realm_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "realm", ",");
            if (this.realm_ == null)
                return false;

            this.realm_ = ParserHelper.TrimBy(this.realm_, "\"");

            startIndx = 0;
            this.nonce_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "nonce", ",");
            if (this.nonce_ == null)
                return false;
            this.nonce_ = ParserHelper.TrimBy(this.nonce_, "\"");

            startIndx = 0;
            this.uri_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "uri", ",");
            if (this.uri_ == null)
                return false;
            this.uri_ = ParserHelper.TrimBy(this.uri_, "\"");

            // Clients send username first, so it is searched from the start of the line.
            startIndx = 0;
            this.username_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "username", ",");
            if (this.username_ == null)
                return false;
            this.username_ = ParserHelper.TrimBy(this.username_, "\"");

            // startIndx is not reset here, so response is looked for only after the username
            // match; a header that lists response before username fails this lookup and Parse
            // returns false.
            this.response_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "response", ",");
            if (this.response_ == null)
                return false;
            this.response_ = ParserHelper.TrimBy(this.response_, "\"");

            return true;
        }

        public AuthenticationTypes AuthenticationType
        {
            get
            {
                return this.AuthType_;
            }
            set
            {
                this.AuthType_ = value;
            }
        }

        public string Realm
        {
            get
            {
                return this.realm_;
            }
            set
            {
                this.realm_ = value;
            }
        }

        public string Nonce
        {
            get
            {
                return this.nonce_;
            }
            set
            {
                this.nonce_ = value;
            }
        }

        public string URI
        {
            get
            {
                return this.uri_;
            }
            set
            {
                this.uri_ = value;
            }
        }

        public string Response
        {
            get
            {
                return this.response_;
            }
            set
            {
                this.response_ = value;
            }
        }

        public string Username
        {
            get
            {
                return this.username_;
            }
            set
            {
                this.username_ = value;
            }
        }

        public string Password
        {
            get
            {
                return this.password_;
            }
            set
            {
                this.password_ = value;
            }
        }

        public string Method
        {
            get
            {
                return this.method_;
            }
            set
            {
                this.method_ = value;
            }
        }
    }

    /// <summary>
    /// Holds the request sequence number as an int.
    /// </summary>
    public class CSeq : BaseHeader
    {
        private int seqNum_;

        public CSeq()
        {
            HeaderType = HeaderTypes.CSEQ;
        }

        public override string ToString()
        {
            // Sequence number 5 is written as "CSeq: 5" followed by the terminator.
            return string.Format("CSeq: {0}{1}", this.seqNum_, ParserHelper.CarriageReturnLineFeed);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            string buffer = null;
            int startIndx = 0;
            // The number is the text up to the first carriage return.
            buffer = ParserHelper.NextStringByToken(line, ref startIndx, "\r");
            // A value that is not an integer, such as "abc" or one beyond Int32 range, becomes 0,
            // and Parse still returns true.
            if (!int.TryParse(buffer, out this.seqNum_))
            {
                this.seqNum_ = 0;
            }
            return true;
        }

        public int SequenceNumber
        {
            get
            {
                return this.seqNum_;
            }
            set
            {
                this.seqNum_ = value;
            }
        }
    }

    /// <summary>
    /// Holds the npt, clock and time values of a range; an empty field is left out of ToString.
    /// </summary>
    public class Range : BaseHeader
    {
        private string npt_;
        private string clock_;
        private string time_;

        public Range()
        {
            HeaderType = HeaderTypes.RANGE;
            npt_ = "";
            clock_ = "";
            time_ = "";
        }

        #region public
        public override string ToString()
        {
            StringBuilder result = null;
            result = new StringBuilder("Range: ");

            // Only clock and time carry a leading semicolon, so with npt "0-" and clock empty,
            // setting time gives "Range: npt=0-;time=..." on one line.
            if (npt_ != "")
                result.AppendFormat("npt={0}", this.npt_);

            if (clock_ != "")
                result.AppendFormat(";clock={0}", this.clock_);

            if (time_ != "")
                result.AppendFormat(";time={0}", this.time_);

            result.AppendFormat("{0}", ParserHelper.CarriageReturnLineFeed);
            return result.ToString();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            string buffer = null;
            int startIndx = 0;
            buffer = ParserHelper.stripStringFromTerminationCharacters(line);
            // Each key is looked up from the start of the stripped line with ';' as separator, so
            // npt, clock and time may come in any order.
            this.npt_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "npt", ";");
            startIndx = 0;
            this.clock_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "clock", ";");
            startIndx = 0;
            this.time_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "time", ";");

            return true;
        }

        public string Npt
        {
            get
            {
                return this.npt_;
            }
            set
            {
                this.npt_ = value;
            }
        }

        public string Clock
        {
            get
            {
                return this.clock_;
            }
            set
            {
                this.clock_ = value;
            }
        }

        public string Time
        {
            get
            {
                return this.time_;
            }
            set
            {
                this.time_ = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds a session identifier and an optional timeout in seconds.
    /// </summary>
    public class Session : BaseHeader
    {
        private string sessionID_;
        private int timeoutSeconds_;

        public Session()
        {
            HeaderType = HeaderTypes.SESSION;
        }

        public override string ToString()
        {
            string result = null;

            // A zero timeout means none is written: ID "1234" gives "Session: 1234", while timeout
            // 60 gives "Session: 1234;timeout=60".
            if (timeoutSeconds_ == 0)
                result = string.Format("Session: {0}{1}", this.sessionID_, ParserHelper.CarriageReturnLineFeed);
            else
                result = string.Format("Session: {0};timeout={1}{2}", this.sessionID_, this.timeoutSeconds_, ParserHelper.CarriageReturnLineFeed);

            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            string buffer = null;
            string sBuffer = null;
            buffer = ParserHelper.stripStringFromTerminationCharacters(line);
            int startIndx = 0;
            // The ID is the text before the first ';', and the timeout search continues from the
            // offset that read left, so "abc;timeout=30" gives ID "abc" and timeout 30.
            sessionID_ = ParserHelper.NextStringByToken(buffer, ref startIndx, ";");
            sBuffer = ParserHelper.FindKeyValue(buffer, ref startIndx, "timeout", ";");
            // A missing or non-numeric timeout sets timeoutSeconds_ to 0, which ToString treats as
            // no timeout.
            if (!int.TryParse(sBuffer, out timeoutSeconds_))
                timeoutSeconds_ = 0;

            return true;
        }

        #region Propertys
        public string SessionID
        {
            get
            {
                return sessionID_;
            }

            set
            {
                sessionID_ = value;
            }
        }

        /// <summary>
        /// A null or empty ID reads as -1. Any other ID goes through Int32.Parse, which throws
        /// FormatException for an ID such as "abc" and OverflowException beyond Int32 range.
        /// Setting 42 stores the text "42" in SessionID.
        /// </summary>
        public int SessionID_Int
        {
            get
            {
                if (sessionID_ == null)
                    return -1;

                if (sessionID_ == "")
                    return -1;

                return Int32.Parse(sessionID_);
            }

            set
            {
                sessionID_ = value.ToString();
            }
        }

        public int TimeoutSeconds
        {
            get
            {
                return timeoutSeconds_;
            }

            set
            {
                timeoutSeconds_ = value;
            }
        }

        #endregion Propertys
    }

    /// <summary>
    /// Describes how media is carried. All values are kept as raw strings, and the constructor
    /// defaults give "Transport: RTP/AVP;unicast" when nothing else is set.
    /// </summary>
    public class Transport : BaseHeader
    {
        private string transportProtocol_;
        private string scheme_;
        private string mode_;
        private string client_port_;
        private string server_port_;
        private string source_;
        private string ssrc_;
        private string port_;
        private string destination_;
        private string interleaved_;
        private string ttl_;

        public Transport()
        {
            HeaderType = HeaderTypes.TRANSPORT;
            transportProtocol_ = "RTP/AVP";
            scheme_ = "unicast";
            mode_ = "";
            client_port_ = "";
            server_port_ = "";
            source_ = "";
            ssrc_ = "";
            port_ = "";
            destination_ = "";
            interleaved_ = "";
            ttl_ = "";
        }

        #region Propertys

        public string Ttl
        {
            get
            {
                return ttl_;
            }

            set
            {
                ttl_ = value;
            }
        }

        public string Interleaved
        {
            get
            {
                return interleaved_;
            }

            set
            {
                interleaved_ = value;
            }
        }

        public string Destination
        {
            get
            {
                return destination_;
            }

            set
            {
                destination_ = value;
            }
        }

        public string Port
        {
            get
            {
                return port_;
            }

            set
            {
                port_ = value;
            }
        }

        public string Ssrc
        {
            get
            {
                return ssrc_;
            }

            set
            {
                ssrc_ = value;
            }
        }

        public string Source
        {
            get
            {
                return source_;
            }

            set
            {
                source_ = value;
            }
        }

        public string Server_port
        {
            get
            {
                return server_port_;
            }

            set
            {
                server_port_ = value;
            }
        }

        public string Client_port
        {
            get
            {
                return client_port_;
            }

            set
            {
                client_port_ = value;
            }
        }

        public string Mode
        {
            get
            {
                return mode_;
            }

            set
            {
                mode_ = value;
            }
        }

        public string Scheme
        {
            get
            {
                return scheme_;
            }

            set
            {
                scheme_ = value;
            }
        }

        public string TransportProtocol
        {
            get
            {
                return transportProtocol_;
            }

            set
            {
                transportProtocol_ = value;
            }
        }

        #endregion Propertys

        public override string ToString()
        {
            StringBuilder result = null;
            result = new StringBuilder("Transport: ");

            result.AppendFormat("{0};{1}", this.transportProtocol_, this.scheme_);
            // Optional parameters are written only when non-empty and always in this order,
            // whatever order they were parsed in.
            if (this.client_port_.Length != 0)
                result.AppendFormat(";client_port={0}", this.client_port_);
            if (this.server_port_.Length != 0)
                result.AppendFormat(";server_port={0}", this.server_port_);
            if (this.mode_.Length != 0)
                result.AppendFormat(";mode={0}", this.mode_);
            if (this.source_.Length != 0)
                result.AppendFormat(";source={0}", this.source_);
            if (this.ssrc_.Length != 0)
                result.AppendFormat(";ssrc={0}", this.ssrc_);
            if (this.port_.Length != 0)
                result.AppendFormat(";port={0}", this.port_);
            if (this.destination_.Length != 0)
                result.AppendFormat(";destination={0}", this.destination_);
            if (this.interleaved_.Length != 0)
                result.AppendFormat(";interleaved={0}", this.interleaved_);

            result.AppendFormat("{0}", ParserHelper.CarriageReturnLineFeed);

            return result.ToString();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            string buffer = null;
            int startIndx = 0;
            buffer = ParserHelper.stripStringFromTerminationCharacters(line);
            // The protocol is the text before the first ';', for example "RTP/AVP/TCP" from
            // "RTP/AVP/TCP;unicast;interleaved=0-1".
            transportProtocol_ = ParserHelper.NextStringByToken(buffer, ref startIndx, ";");

            // The scheme is chosen by searching the whole line, so "multicast" anywhere, even
            // inside another value, selects multicast; otherwise the scheme is unicast.
            if (buffer.IndexOf("multicast") != -1)
                this.scheme_ = "multicast";
            else
                this.scheme_ = "unicast";

            startIndx = 0;
            // Every parameter lookup restarts at 0, so the order of parameters in the line does
            // not matter.
            client_port_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "client_port", ";");
            startIndx = 0;
            server_port_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "server_port", ";");
            startIndx = 0;
            mode_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "mode", ";");
            startIndx = 0;
            source_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "source", ";");
            startIndx = 0;
            ssrc_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "ssrc", ";");
            startIndx = 0;
            // The key includes the leading ';' so that "client_port" and "server_port" are not
            // matched as "port".
            port_ = ParserHelper.FindKeyValue(buffer, ref startIndx, ";port", ";");
            startIndx = 0;
            destination_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "destination", ";");
            startIndx = 0;
            interleaved_ = ParserHelper.FindKeyValue(buffer, ref startIndx, "interleaved", ";");

            return true;
        }
    }

    public class UserAgent : BaseHeader
    {
        private string name_;

        public UserAgent()
        {
            HeaderType = HeaderTypes.USER_AGENT;
        }

        public override string ToString()
        {
            string result = null;
            result = string.Format("User-Agent: {0}{1}", this.name_, ParserHelper.CarriageReturnLineFeed);

            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            string buffer = null;
            int startIndx = 0;
            buffer = ParserHelper.stripStringFromTerminationCharacters(line);
            // The name is the stripped line up to a carriage return, so any spaces and multiple
            // product tokens stay in one string.
            name_ = ParserHelper.NextStringByToken(buffer, ref startIndx, "\r");

            return true;
        }

        public string Name
        {
            get
            {
                return this.name_;
            }
            set
            {
                this.name_ = value;
            }
        }
    }

    public class PublicHeader : BaseHeader
    {
        private string content;

        public PublicHeader()
        {
            HeaderType = HeaderTypes.PUBLIC;
        }

        public override string ToString()
        {
            string result = string.Format("Public: {0}{1}", content, ParserHelper.CarriageReturnLineFeed);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Parse(string line)
        {
            int startIndx = 0;
            // Unlike most of the other parsers, this one does not strip the line first; content is
            // the raw text before the first carriage return, kept whole with its commas and
            // spaces.
            content = ParserHelper.NextStringByToken(line, ref startIndx, "\r");
            return true;
        }
    }
}
