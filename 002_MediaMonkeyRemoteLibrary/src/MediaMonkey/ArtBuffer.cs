/*
 * Caches album art: a cover file path becomes a resized bitmap plus a hash string, and the bitmap
 * is later fetched by that hash. HandleArtPath is the entry point. On a cache miss it loads the
 * file through GetAlbumArtFromPath, which shrinks it with Resize, then hashes it with
 * GenerateArtHash and stores both mappings. GetBitmapForArtHash reads the second map and
 * Invalidate empties both. All three take the same lock, so the two dictionaries change together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Tools;
using NLog;
using Image = MediaMonkey_Remote_Library.Tools.Image;

namespace MediaMonkey_Remote_Library.MediaMonkey
{
    public class ArtBuffer
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Controller _controller;
        /// <summary>
        /// Maps a path, exactly as passed in, to its hash; several paths whose images hash alike
        /// share one bitmap entry.
        /// </summary>
        private readonly Dictionary<string, string> _artPathToArtHash = new Dictionary<string, string>();
        /// <summary>
        /// Bitmaps cached by hash; a path with no usable art is stored under the hash "null",
        /// possibly with a null bitmap.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _artHashToArt = new Dictionary<string, Bitmap>();
        private readonly MurmurHash2 _hasher = new MurmurHash2();
        private readonly object _locker = new object();

        public ArtBuffer(Controller controller)
        {
            _controller = controller;
        }

        private Bitmap GetAlbumArtFromPath(string filePath)
        {
            logger.Debug("Got art path: '" + filePath + "'.");

            if (string.IsNullOrWhiteSpace(filePath))
            {
                logger.Debug("Empty path");
                return null;
            }

            filePath = filePath.Replace("file:///temp", Path.GetTempPath())
                               .Replace("file:///", "");

            if (!File.Exists(filePath))
            {
                logger.Debug("File doesn't exist");
                return null;
            }

            return Resize(new Bitmap(filePath));
        }

        private Bitmap Resize(Bitmap b)
        {
            // The longest side the copy may have: the larger side, capped at 300 when compressing
            // and 600 otherwise.
            int maxSide = Math.Max(b.Width, b.Height);
            if (MMRS.Instance.Settings.CompressArt)
                maxSide = Math.Min(300, maxSide);
            else
                maxSide = Math.Min(600, maxSide);

            var oW = b.Width;
            var oH = b.Height;
            var mX = b.Width / (float) maxSide;
            var mY = b.Height / (float) maxSide;
            var factor = Math.Max(mX, mY);
            // Dividing both sides by the larger ratio keeps the aspect ratio. For 1200x800 with
            // compression on, maxSide is 300, mX 4 and mY 2.67, so factor 4 gives 300x200. An
            // image already within the cap, such as 200x100, gets factor 1 and keeps its size.
            int width = (int) (oW / factor);
            int height = (int) (oH / factor);
            var newBitmap = new Bitmap(width, height);
            var graphics = Graphics.FromImage(newBitmap);
            // The higher-quality drawing settings apply only under the 600 cap; compressed art is
            // drawn with the Graphics defaults.
            if (!MMRS.Instance.Settings.CompressArt)
            {
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
                graphics.InterpolationMode = InterpolationMode.High;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
            }

            graphics.DrawImage(b, new Rectangle(0, 0, width, height));
            b.Dispose();
            graphics.Dispose();
            return newBitmap;
        }

        private string GenerateArtHash(System.Drawing.Image art)
        {
            // Returns the string "null" rather than null, so the result still works as a
            // dictionary key.
            if (art == null) return "null";
            if (MMRS.Instance.Settings.SendArt == false) return "null";
            var bytes = art.ToByteArray();
            if (bytes.Length <= 1) return "null";
            var hash = _hasher.Hash(bytes);
            return hash.ToString();
        }

        public void Invalidate()
        {
            lock (_locker)
            {
                _artHashToArt.Clear();
                _artPathToArtHash.Clear();
            }
        }

        internal Bitmap GetBitmapForArtHash(string artHash)
        {
            lock (_locker)
            {
                if (artHash != null && _artHashToArt.TryGetValue(artHash, out var art)) return art;
                return null;
            }
        }

        public string HandleArtPath(string artPath)
        {
            if (string.IsNullOrWhiteSpace(artPath))
                return null;

            lock (_locker)
            {
                // A path seen before returns its stored hash without reading the file again, even
                // when that hash is "null".
                if (_artPathToArtHash.TryGetValue(artPath, out var artHash))
                    return artHash;

                try
                {
                    var bitmap = GetAlbumArtFromPath(artPath);
                    artHash = GenerateArtHash(bitmap);

                    _artHashToArt.Set(artHash, bitmap);
                    _artPathToArtHash.Set(artPath, artHash);
                    return artHash;
                }
                catch (Exception ex)
                {
                    // A load or hash failure caches nothing, so the same path is tried again on
                    // the next call.
                    logger.Error(ex, "Failed to load album art: " + artPath);
                    return null;
                }
            }
        }
    }
}
