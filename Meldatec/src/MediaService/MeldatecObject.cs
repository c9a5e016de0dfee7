namespace Meldatec.MediaService
{
    /// <summary>
    /// Base of the SOAP data classes. It holds no public members, so it adds nothing to what
    /// XmlSerializer writes for any of them.
    /// </summary>
    [System.SerializableAttribute()]
    public class MeldatecObject
    {
        public MeldatecObject()
        {
        }
    }
}
