using System;

namespace GarriTor.RTSP
{
   #region older
   /// <summary>
   /// Challenge scheme a server may ask for.
   /// </summary>
   public enum AuthenticationTypes
   {
      UNKNOWN,
      BASIC,
      DIGEST
   }

   /// <summary>
   /// Kind of message: request, response, or data interleaved on the control connection.
   /// </summary>
   public enum MessageTypes
   {
      REQUEST,
      RESPONSE,
      INTERLEAVE,
   }

   /// <summary>
   /// Header kinds used to look up, add or delete headers in a message.
   /// </summary>
   public enum HeaderTypes
   {
      CSEQ,           // CSeq
      ACCEPT,         // Accept
      CONTENT_TYPE,   // Content-Type
      CONTENT_LENGTH, // Content-Length
      CONTENT_BASE,   // Content-Base
      SESSION,        // Session
      TRANSPORT,      // Transport
      RANGE,          // Range
      USER_AGENT,     // User-Agent
      PUBLIC,         // Public
      REQUESTLINE,    // Request String
      RESPONSELINE,   // Response String
      SERVER,         // Server
      DATE,           // Date
      EXPIRES,        // Expires
      LOCATION,       // Location
      LAST_MODIFIED,
      CACHE_CONTROL,
      ALLOW,
      SPEED,
      WWWAUTH,
      AUTHORIZATION
   }
   #endregion
}
