/*
 * Buffers an HTML response as decoded text until a closing head tag appears. It then writes the
 * buffered text with the snippet spliced in before the tag and switches to passing bytes straight
 * to the inner stream. The injected flag is the only switch between the two modes: once it is set,
 * nothing is decoded or searched again. If the tag never came, Close writes out whatever is still
 * held.
 */
using System;
using System.IO;
using System.Text;

namespace DotNetAgent.RealUserMonitoring
{
    /// <summary>
    /// Response filter that puts the real-user-monitoring script into an HTML page: the snippet
    /// goes once, just before the first "&lt;/head&gt;" (any case). Output is held back only until
    /// that tag has gone by; after that it passes straight through. A page without the tag is
    /// written unchanged when the filter is flushed at its end (Close).
    /// </summary>
    public class RealUserMonitoringStreamInjector : Stream
    {
        private const string HEAD_END = "</head>";

        private readonly string snippet;
        private readonly Encoding encoding;
        private readonly Stream innerStream;
        /// <summary>
        /// One decoder serves the whole response, so a multi-byte character split across two Write
        /// calls stays intact: the decoder carries the leftover bytes into the next call.
        /// </summary>
        private readonly Decoder decoder;
        private readonly StringBuilder held = new StringBuilder();
        private bool injected;

        public RealUserMonitoringStreamInjector(string snippet, Encoding encoding, Stream innerStream)
        {
            this.snippet = snippet ?? string.Empty;
            this.encoding = encoding ?? Encoding.UTF8;
            this.innerStream = innerStream;
            decoder = this.encoding.GetDecoder();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (injected)
            {
                innerStream.Write(buffer, offset, count);
                return;
            }

            char[] chars = new char[decoder.GetCharCount(buffer, offset, count)];
            decoder.GetChars(buffer, offset, count, chars, 0);
            held.Append(chars);

            // The whole held text is searched again on every write, so a tag split across writes,
            // such as "</he" then "ad>", is still found.
            string text = held.ToString();
            int index = text.IndexOf(HEAD_END, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return;
            injected = true;
            held.Length = 0;
            // Everything before the tag, then the snippet, then the tag and whatever followed it
            // in the held text, is encoded and written in one go.
            WriteText(text.Substring(0, index) + snippet + text.Substring(index));
        }

        public override void Flush()
        {
            // Flush only reaches the inner stream. Text held while waiting for the tag is written
            // only when the tag arrives or at Close.
            innerStream.Flush();
        }

        public override void Close()
        {
            if (!injected && held.Length > 0)
            {
                WriteText(held.ToString());
                held.Length = 0;
            }
            innerStream.Close();
            base.Close();
        }

        private void WriteText(string text)
        {
            byte[] bytes = encoding.GetBytes(text);
            innerStream.Write(bytes, 0, bytes.Length);
        }

        public override bool CanRead { get { return false; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return true; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
