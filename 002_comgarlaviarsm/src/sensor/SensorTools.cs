using System.IO;
using System.Text;

namespace com.garlavia.rsm.sensor
{
    static class SensorTools
    {
        /// <summary>
        /// The byte length as an int, then the UTF-8 bytes: what Tools.ReadString reads.
        /// </summary>
        internal static void WriteString(BinaryWriter stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            stream.Write(bytes.Length);
            stream.Write(bytes);
        }
    }
}
