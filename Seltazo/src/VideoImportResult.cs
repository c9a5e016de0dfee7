using System.Drawing;

namespace Seltazo
{
    /// <summary>
    /// Class for passing video import status information out of the GraphicImporter class.
    /// </summary>
    public class VideoImportResult
    {
        public VideoImportResult()
        {
        }

        /// <summary>
        /// These are plain fields with no checks; any member left unset stays null, zero or false.
        /// </summary>
        public VideoImportError Error;
        public string Message;
        public string Filename;
        public int Width;
        public int Height;
        public double Duration;
        public bool isQTVR;
        public Image Thumbnail;
        public string ThumbnailFilename;
    }
}
