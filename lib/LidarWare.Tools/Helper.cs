/*
 * Converts a byte array to floats by reading one value from each 4 bytes.
 */
using System;

namespace LidarWare.Tools
{
    /// <summary>
    /// 数据转换的辅助方法。
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// 将小端字节序的4字节浮点数组（数据文件中通道的存储形式）转换为浮点数组；null 得到 null。
        /// </summary>
        public static float[] ToFloatArray(byte[] bytes)
        {
            if (bytes == null)
                return null;
            // Bytes past the last multiple of 4 are ignored, e.g. 10 bytes give 2 values;
            // BitConverter reads in the machine's byte order.
            var values = new float[bytes.Length / 4];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = BitConverter.ToSingle(bytes, i * 4);
            }
            return values;
        }
    }
}
