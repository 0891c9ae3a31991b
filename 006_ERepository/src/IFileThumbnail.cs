/*
 * Declares the COM view of a stored thumbnail: its pixel size, its image format and the version of
 * the algorithm that produced it. It also offers two ways to write the image bytes out, to a COM
 * IStream or to a file path.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using VALVIVEX.Tools.ComTypes;

namespace ERepository
{
    [Description("Zapúzdruje náhľad súboru.")]
    [Guid("ADE37E4E-1B36-49B8-BE19-5CB70B190EF6")]
    [ComVisible(true)]
    public interface IFileThumbnail
    {
        int Width { [Description("Vráti šírku náhľadu v pixeloch.")] get; }

        int Height { [Description("Vráti výšku náhľadu v pixeloch.")] get; }

        ThumbnailFormat Format { [Description("Vráti grafický formát obrázka - JPEG alebo PNG.")] get; }

        int AlgorithmVersion { [Description("Vráti verziu algoritmu, ktorý bol použitý na získanie náhľadu zo súboru.")] get; }

        [Description("Uloží samotný náhľad do streamu typu IStream.")]
        void SaveDataToStream(IStream stream);

        [Description("Uloží samotný náhľad do súboru.")]
        void SaveDataToFile(string filePath);
    }
}
