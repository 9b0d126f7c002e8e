using System;

namespace Ace.Communication
{
    public partial class ModemChannel
    {
        /// <summary>
        /// Collects command-mode bytes into a line. A line ends at a carriage return or a line
        /// feed; a line feed right after a carriage return belongs to the same end.
        /// </summary>
        private sealed partial class ReceiveBuffer
        {
            public void Reset()
            {
                head = 0;
                tail = 0;
                mark = 0;
            }

            /// <summary>
            /// Takes bytes until a line ends and returns the index just past its end, or -1 when
            /// every byte was taken and the line goes on. Bytes past the buffer's size are dropped.
            /// </summary>
            public int Read(byte[] data, int offset, int count)
            {
                int end = offset + count;

                for (int i = offset; i < end; i++)
                {
                    byte b = data[i];

                    if (b == '\r' || b == '\n')
                    {
                        mark = tail;

                        if (b == '\r' && i + 1 < end && data[i + 1] == '\n')
                        {
                            i++;
                        }

                        return i + 1;
                    }

                    if (tail < buffer.Length)
                    {
                        buffer[tail++] = b;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Returns the line that Read ended, without its end, and empties the buffer.
            /// </summary>
            public byte[] Flush()
            {
                byte[] line = new byte[mark - head];
                Buffer.BlockCopy(buffer, head, line, 0, line.Length);
                Reset();

                return line;
            }
        }

        /// <summary>
        /// Looks for "NO CARRIER" and the line end after it in the data stream, also when the
        /// text is split over several reads.
        /// </summary>
        private sealed partial class ResponseMatcher
        {
            public void Reset()
            {
                matchIndex = 0;
            }

            /// <summary>
            /// Returns the index just past the line end that follows "NO CARRIER", or -1.
            /// </summary>
            public int IndexOf(byte[] data, int offset, int count)
            {
                int end = offset + count;

                for (int i = offset; i < end; i++)
                {
                    byte b = data[i];

                    if (matchIndex == failureResponse.Length)
                    {
                        if (b == '\r' || b == '\n')
                        {
                            matchIndex = 0;
                            return i + 1;
                        }

                        matchIndex = 0;
                    }

                    // 'N' occurs only at the start of the text, so a mismatch can restart there.
                    matchIndex = b == failureResponse[matchIndex] ? matchIndex + 1 : (b == failureResponse[0] ? 1 : 0);
                }

                return -1;
            }
        }
    }
}
