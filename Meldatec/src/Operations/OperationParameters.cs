/*
 * Serializable parameter holders for operations on sections, albums and images, each deriving from
 * OperationParameters and carrying its values as public fields. ValidateRequest names a type and,
 * optionally, one instance of it by a 64-bit ID.
 */
using System;

using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    [Serializable]
    public class UpdateSectionsParameters : OperationParameters
    {
        public LocalSection Template;
        public string[] Fields;

        public UpdateSectionsParameters()
        {
        }
    }

    [Serializable]
    public class RemoveSectionParameters : OperationParameters
    {
        public DeleteMode DeleteMode;
        public Int64[] ImageIDs;

        public RemoveSectionParameters()
        {
        }
    }

    public class ValidateRequest
    {
        public readonly Type Type;
        /// <summary>
        /// Stays null when the type-only constructor is used, and ToString then leaves the ID out.
        /// </summary>
        public readonly Int64? UniqueID;

        public ValidateRequest(Type type)
        {
            this.Type = type;
        }

        public ValidateRequest(Type type, Int64 uniqueId)
            : this(type)
        {
            this.UniqueID = uniqueId;
        }

        public override string ToString()
        {
            // For example, type LocalSection with ID 42 gives "LocalSection.42", and without an ID
            // just "LocalSection".
            if (UniqueID != null) return string.Format("{0}.{1}", Type.Name, UniqueID);
            else return Type.Name;
        }
    }

    [Serializable]
    public class RemoveAlbumParameters : OperationParameters
    {
        public DeleteMode DeleteMode;
        public Int64[] ImageIDs;

        public RemoveAlbumParameters()
        {
        }
    }

    [Serializable]
    public class RemoveImagesParameters : OperationParameters
    {
        public DeleteMode DeleteMode;
        public bool RecycleSkipped;

        public RemoveImagesParameters()
        {
        }
    }
}
