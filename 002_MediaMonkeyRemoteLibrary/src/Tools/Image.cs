/*
 * An extension method that encodes a System.Drawing image as PNG into a memory stream and returns
 * its bytes.
 */
using System.Drawing.Imaging;
using System.IO;

namespace MediaMonkey_Remote_Library.Tools
{
    public static class Image
    {
        /// <summary>
        /// The image as PNG bytes.
        /// </summary>
        public static byte[] ToByteArray(this System.Drawing.Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }
}
