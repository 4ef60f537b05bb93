/*
 * GZip-compresses a byte array, or a string after encoding it as UTF-8, and returns the compressed
 * bytes as a new array.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Obrotro.Service.PackageDiscovery
{
    /// <summary>
    /// Compresses data with GZip.
    /// </summary>
    public static class DataCompressor
    {
        public static byte[] Zip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var zip = new GZipStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }

                // This runs only after the inner using block has disposed the GZipStream, so the
                // last compressed block and the GZip footer are already written into output.
                return output.ToArray();
            }
        }

        public static byte[] Zip(string text)
        {
            return Zip(Encoding.UTF8.GetBytes(text));
        }
    }
}
