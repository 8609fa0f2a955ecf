/*
 * Frames strings on a stream as a two-byte big-endian length followed by the string's UTF-16
 * little-endian bytes, with no byte-order mark.
 */
using System;
using System.IO;
using System.Text;

namespace TextSearch.Server.Pipe {
    public class StreamString {
        private readonly Stream _ioStream;
        private readonly UnicodeEncoding _streamEncoding;

        public StreamString(Stream ioStream) {
            this._ioStream = ioStream;
            _streamEncoding = new UnicodeEncoding();
        }

        public string ReadAnswer() {
            int len = 0;
            // At end of stream ReadByte returns -1, which makes the length negative and throws.
            // For example, the bytes 0x01, 0x00 give 256 bytes, which is 128 characters.
            len = _ioStream.ReadByte() * 256;
            len += _ioStream.ReadByte();
            if (len < 0) {
                throw new EndOfStreamException();
            }
            var inBuffer = new byte[len];
            _ioStream.ReadExactly(inBuffer, 0, len);
            return _streamEncoding.GetString(inBuffer);
        }

        public int SendCommand(string outString) {
            byte[] outBuffer = _streamEncoding.GetBytes(outString);
            var len = outBuffer.Length;
            // The length must fit the two-byte prefix, so output beyond 65535 bytes is cut off.
            if (len > UInt16.MaxValue) {
                len = UInt16.MaxValue;
            }
            _ioStream.WriteByte((byte)(len / 256));
            _ioStream.WriteByte((byte)(len & 255));
            _ioStream.Write(outBuffer, 0, len);
            _ioStream.Flush();

            // The count includes the two prefix bytes.
            return len + 2;
        }
    }
}
