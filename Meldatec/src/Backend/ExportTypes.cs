/*
 * Enums for exports: the progress status, whether one image or a whole section is exported, and
 * the image and video modes.
 */
namespace Meldatec.Backend
{
    public enum ExportStatus
    {
        Pending,
        InProgress,
        Complete,
        Error,
        Cancelled,
    }

    public enum ExportType
    {
        Image,
        Section,
    }

    public enum ExportImageMode
    {
        None,
        Web,
        Full,
    }

    public enum ExportVideoMode
    {
        None,
        Still,
        Video,
    }
}
