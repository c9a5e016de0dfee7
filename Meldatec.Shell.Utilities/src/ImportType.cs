namespace Meldatec
{
    /// <summary>
    /// Where an import comes from: a folder on disk, or a still-image device (scanner or camera)
    /// that the shell wrapper hands on with its device id.
    /// </summary>
    public enum ImportType
    {
        Folder,
        Scanner
    }
}
