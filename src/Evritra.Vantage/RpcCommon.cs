using System;
using System.IO;
using System.Text;

namespace Evritra.Vantage.RpcCommon
{
    /// <summary>
    /// What a client answers to a progress report.
    /// </summary>
    public enum RpcCallbackResult
    {
        Continue,
        Cancel,
        ClientCanceled
    }
}

namespace Evritra.Vantage
{
    /// <summary>
    /// The requestId has the form "&lt;client pid in hex&gt;.&lt;sequence&gt;", for example pid 500
    /// on the third request gives "1f4.3".
    /// </summary>
    public delegate bool RpcRequestHandler(string request, out string response, string requestId);

    /// <summary>
    /// These byte values are the wire format, and both ends must agree on them.
    /// </summary>
    internal enum RpcFrameType : byte
    {
        Request = 1,
        CallbackResult = 2,
        Progress = 3,
        HeartBeat = 4,
        Response = 5
    }

    /// <summary>
    /// A message on the pipe: its type in one byte, then the length of its UTF-8 text in four bytes
    /// (little endian), then the text.
    /// </summary>
    internal static class RpcFrame
    {
        public static void Write(Stream stream, RpcFrameType type, string text)
        {
            var body = Encoding.UTF8.GetBytes(text ?? string.Empty);
            // For example, "hi" makes a 7-byte frame: the type, the length 2 in four bytes, then
            // the two text bytes.
            var frame = new byte[5 + body.Length];
            frame[0] = (byte)type;
            BitConverter.GetBytes(body.Length).CopyTo(frame, 1);
            body.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
            // The peer blocks while reading, so the frame is flushed to reach it at once.
            stream.Flush();
        }

        public static RpcFrameType Read(Stream stream, out string text)
        {
            var header = ReadExactly(stream, 5);
            // The header's length decides how many body bytes follow. A length of zero gives an
            // empty text.
            var body = ReadExactly(stream, BitConverter.ToInt32(header, 1));
            text = Encoding.UTF8.GetString(body);
            return (RpcFrameType)header[0];
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                // Read returns 0 at the end of the stream. Without this check, a closed pipe would
                // keep the loop spinning forever.
                if (n <= 0)
                {
                    throw new EndOfStreamException("the pipe was closed by the other end");
                }
                read += n;
            }
            return buffer;
        }
    }
}
