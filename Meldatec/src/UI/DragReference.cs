/*
 * A serializable pair of a type string and a 64-bit ID, with a parameterless constructor for
 * serializers.
 */
using System;

namespace Meldatec.UI
{
    [Serializable()]
    public class DragReference
    {
        public string Type;
        public Int64 UniqueID;

        public DragReference()
        {
        }

        public DragReference(string type, Int64 uniqueId)
        {
            this.Type = type;
            this.UniqueID = uniqueId;
        }
    }
}
