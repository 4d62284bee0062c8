/*
 * Defines the shared base for a connection's message formatters. Subclasses supply the content
 * type, the WebSocket sub-protocol and the actual encoding and parsing, while the base turns
 * requests into text and text into byte segments for them. FormatText writes a request into a
 * pooled memory stream and decodes the written bytes, and Parse(string) UTF-8 encodes the text and
 * hands it to the abstract segment parser. Subclasses report what they decode through protected
 * helpers, which count notifications and responses, forward notifications to the owning connection
 * and look up pending requests in the shared request handler.
 */
using System;
using System.IO;
using System.Text;
using Welnolin.Text;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Core;

namespace Welnolin.LanbeNo.Connections
{
    /// <summary>
    /// base class for format-specific formatters
    /// </summary>
    internal abstract class Formatter
    {
        /// <summary>
        /// Receives every notification passed to NotificationReceived.
        /// </summary>
        private readonly Connection m_Connection; // back reference to connection client
        protected readonly LogWriter p_Log;
        private readonly MemoryStreamPool m_MemoryStreamPool;


        /// <summary>
        /// Incremented without synchronization by NotificationReceived and ResponseReceived, and
        /// read through the two count properties.
        /// </summary>
        private long m_notificationsReceived;
        private readonly Platform m_Platform;
        private readonly RequestHandler m_RequestHandler;

        private long m_responsesReceived;

        /// <summary>
        /// construct formatter
        /// </summary>
        protected Formatter(LogWriter log, Connection connection, RequestHandler requestHandler)
        {
            Constraints.NotNull(log, "log");
            Constraints.NotNull(connection, "connection");
            Constraints.NotNull(requestHandler, "requestHandler");
            p_Log = log;
            m_Connection = connection;
            m_RequestHandler = requestHandler;
            m_Platform = Platform.Current;
            m_MemoryStreamPool = new MemoryStreamPool();
        }


        public abstract string ContentType { get; }

        public long NotificationsReceivedCount
        {
            get { return m_notificationsReceived; }
        }

        public long ResponsesReceivedCount
        {
            get { return m_responsesReceived; }
        }

        public abstract string WebSocketSubProtocol { get; }

        public abstract void Format(WPRequest request, Stream writableStream, int id);

        /// <summary>
        /// format request to string
        /// </summary>
        /// <param name="request">request</param>
        /// <param name="id">id</param>
        /// <param name="encoding">encoding</param>
        /// <returns></returns>
        public virtual string FormatText(WPRequest request, int id, Encoding encoding)
        {
            if (m_MemoryStreamPool == null)
            {
                // get local stream
                using (var localStream = new MemoryStream())
                {
                    Format(request, localStream, id);
                    var localData = localStream.ToArray();
                    return encoding.GetString(localData, 0, localData.Length);
                }
            }

            // A pooled stream may still hold bytes from an earlier request, so its length is reset
            // to zero before formatting, and the finally block returns it to the pool even if
            // Format throws.
            var stream = m_MemoryStreamPool.Aquire();
            try
            {
                stream.SetLength(0);
                Format(request, stream, id);
                // The returned buffer can be longer than the written content, so only
                // stream.Length bytes are decoded.
                var data = m_Platform.GetBuffer(stream);
                return encoding.GetString(data, 0, (int) stream.Length);
            }
            finally
            {
                m_MemoryStreamPool.Release(stream);
            }
        }

        /// <summary>
        /// parse text
        /// </summary>
        /// <param name="text">text</param>
        /// <returns>the result</returns>
        public virtual WPResult Parse(string text)
        {
            // Null or empty text is rejected as InvalidRequest before any parsing.
            if (string.IsNullOrEmpty(text))
                return WPResult.FromCode(ErrorCode.InvalidRequest);

            using (var localStream = new MemoryStream())
            {
                var localData = EncodingUtility.UTF8.GetBytes(text);
                return Parse(new ArraySegment<byte>(localData), EncodingUtility.UTF8);
            }
        }

        public abstract WPResult Parse(ArraySegment<byte> data, Encoding encoding);

        /// <summary>
        /// Turns the text into a UTF-8 stream and delegates to the stream overload with the same
        /// name.
        /// </summary>
        public virtual WPResult ParseOutOfBand(string name, string text)
        {
            using (var localStream = new MemoryStream(EncodingUtility.UTF8.GetBytes(text)))
            {
                return ParseOutOfBand(name, localStream, EncodingUtility.UTF8);
            }
        }

        [TODO("encoding")]
        public abstract WPResult ParseOutOfBand(string name, Stream stream, Encoding encoding);


        /// <summary>
        /// Gives subclasses the pending request registered under a message id, so that a parsed
        /// reply can be matched to its caller.
        /// </summary>
        protected RequestHandler.WaitObject GetWaitObject(int id)
        {
            return m_RequestHandler.GetWaitObject(id);
        }

        protected void NotificationReceived(WPNotification notification)
        {
            m_notificationsReceived++;
            m_Connection.NotificationReceived(notification);
        }

        protected void ResponseReceived(WPResponse response)
        {
            // Only counts the response, and nothing is forwarded to the connection.
            m_responsesReceived++;
        }
    }
}
