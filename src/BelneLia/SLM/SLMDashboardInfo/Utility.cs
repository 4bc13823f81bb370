using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelneLia.SLM.SLMDashboardInfo
{
    public static class Utility
    {
        //License profile versions, read from the first two characters of the vendor info.
        public const int VERSION_2 = 2;
        public const int VERSION_3 = 3;
        public const int VERSION_4 = 4;

        /// <summary>
        /// The dashboard data service sends its replies as Base64 text of GZip-compressed UTF-8.
        /// This returns the plain text.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] compressed = Convert.FromBase64String(compressedText);
            using (var input = new MemoryStream(compressed))
            using (var zip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(zip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
