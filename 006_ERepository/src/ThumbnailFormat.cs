/*
 * Chooses the thumbnail image format. Its values 0 and 1 match ThumbnailFormatDto, so a numeric
 * cast between the two keeps the meaning.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ERepository
{
    [Description("Udáva grafický formát náhľadu")]
    [ComVisible(true)]
    [Guid("A5FDAE5E-1C1C-4709-B057-FFEE44749548")]
    public enum ThumbnailFormat
    {
        [Description("Formát JPEG, Joint Photographic Experts Group")]
        JPEG = 0,

        [Description("PNG, Portable Network Graphics")]
        PNG = 1
    }
}
