using System.Text;

namespace DotNetAgent.Util.SystemExtensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Find the size of a string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int GetSizeInBytes(this string value)
        {
            // Null counts as zero bytes.
            if (value == null)
            {
                return 0;
            }
            
            // Only the character encoding is considered.
            return Encoding.UTF8.GetByteCount(value);
        }
    }
}
