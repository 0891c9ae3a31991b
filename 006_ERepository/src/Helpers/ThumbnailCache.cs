/*
 * Caches one thumbnail per extension and size for the whole process, built through GraphicHelper
 * on first request. Keys are normalized descriptors compared case-insensitively. A lock on the
 * dictionary covers only lookup and insertion of an empty holder, while a lock on each holder
 * guards the slow build, so building one thumbnail doesn't block requests for other keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Linq.Expressions;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;

using VALVIVEX.Tools.Helpers;

namespace ERepository.Helpers
{
    static class ThumbnailCache
    {
        #region private classes

        /// <summary>
        /// Cache key: "PNG" and "png" at size 16 are the same entry.
        /// </summary>
        class ThumbnailDescriptor
        {
            #region ctor

            public ThumbnailDescriptor(string extension, int size)
            {
                if (size <= 0)
                    throw new ArgumentOutOfRangeException("size", size, "size of the thumbnail must be > 0");

                // Null becomes empty, and " .txt " or "..txt" both become "txt", because every
                // leading dot is trimmed.
                if (extension == null)
                    extension = String.Empty;
                else
                    extension = extension.Trim().TrimStart('.');

                Extension = extension;
                Size = size;
            }

            #endregion

            #region properties

            public string Extension { get; private set; }
            public int Size { get; private set; }

            #endregion

            #region public methods

            public override bool Equals(object obj)
            {
                var other = obj as ThumbnailDescriptor;

                return
                    other != null &&
                    StringComparer.OrdinalIgnoreCase.Equals(Extension, other.Extension) &&
                    Size == other.Size;
            }

            public override int GetHashCode()
            {
                // Uses the same case-insensitive comparer as Equals, so equal keys hash alike.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(Extension) ^ Size;
            }

            #endregion
        }

        /// <summary>
        /// Inserted empty so the dictionary lock is released before the thumbnail is built.
        /// </summary>
        class ThumbnailHolder
        {
            #region properties

            public FileThumbnail Thumbnail { get; set; }

            #endregion
        }

        #endregion

        #region public methods

        public static FileThumbnail GetThumbnailForExtension(string extension, int requiredSize)
        {
            if (requiredSize <= 0)
                throw new ArgumentOutOfRangeException("requiredSize", requiredSize, "requiredSize of the thumbnail must be > 0");

            // Normalized here too, so GraphicHelper receives the same extension the key holds.
            if (extension == null)
                extension = String.Empty;
            else
                extension = extension.Trim().TrimStart('.');

            var td = new ThumbnailDescriptor(extension, requiredSize);

            ThumbnailHolder holder;

            lock (_htImages)
            {
                if (!_htImages.TryGetValue(td, out holder))
                {
                    _htImages.Add(td, holder = new ThumbnailHolder() { });
                }
            }

            if (holder.Thumbnail == null)
            {
                lock (holder)
                {
                    // Checked again inside the lock, so a thread that waited doesn't rebuild what
                    // another just stored.
                    if (holder.Thumbnail == null)
                    {
                        holder.Thumbnail = GraphicHelper.GetThumbnailForExtension(extension, requiredSize);
                    }
                }
            }

            return holder.Thumbnail;
        }

        #endregion

        #region private variables

        /// <summary>
        /// Entries are never removed; one is added for each distinct extension and size pair.
        /// </summary>
        private static Dictionary<ThumbnailDescriptor, ThumbnailHolder> _htImages = new Dictionary<ThumbnailDescriptor, ThumbnailHolder>();

        #endregion
    }
}
