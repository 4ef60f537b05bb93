using System;
using System.IO;
using System.Text;

namespace Obrotro.VirtApp.Vda.Service
{
    /// <summary>
    /// Reads and writes one string a message on a pipe, each framed by its length in bytes (a 4 byte prefix),
    /// so that messages keep their bounds in byte mode as in message mode.
    /// </summary>
    public class StreamString
    {
        private readonly Stream ioStream;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
        }

        public string ReadString()
        {
            int length = BitConverter.ToInt32(ReadBytes(sizeof(int)), 0);
            return Encoding.UTF8.GetString(ReadBytes(length));
        }

        public void WriteString(string outString)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(outString);
            ioStream.Write(BitConverter.GetBytes(bytes.Length), 0, sizeof(int));
            ioStream.Write(bytes, 0, bytes.Length);
            ioStream.Flush();
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int chunk = ioStream.Read(buffer, read, count - read);
                if (chunk == 0)
                {
                    throw new EndOfStreamException("The pipe closed before the whole message was read.");
                }

                read += chunk;
            }

            return buffer;
        }
    }
}
