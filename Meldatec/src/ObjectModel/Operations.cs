/*
 * Describes a queued unit of work stored in the Operations table. Each record holds the
 * operation's type name, an opcode read from that type's OperationOpcodeAttribute, a priority and
 * a space delta. It also holds arrays of the album, section, image, rendition and audio clip ids
 * it concerns, and an optional parameters object; all of these are kept as serialized columns.
 * Each OperationChange entry names a class, optionally a key, and the properties the operation
 * changes. All Create overloads end in the array form, which turns empty arrays into null, and the
 * single-id properties read the first array element.
 */
namespace Meldatec.ObjectModel
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using Meldatec.Backend;

    // Base class for operation parameter data
    [Serializable]
    public class OperationParameters
    {

    }

    [DatabaseBacked, Table("Operations"), PrimaryKey("UniqueID")]
    public abstract class Operation : BaseObject
    {
        public abstract long UniqueID { get; set; }
        public abstract string Type { get; set; }
        public abstract OperationOpcode Opcode { get; set; }
        public abstract OperationPriority Priority { get; set; }

        /// <summary>
        /// Create sets this to the Type passed in, alongside its string form in Type, and it is
        /// excluded from serialization.
        /// </summary>
        [NonSerialized]
        public Type SystemType;

        [NonSerialized]
        public OperationParameters TemporaryParameters;

        // Local change actions
        public abstract long SpaceDelta { get; set; }   // change in bytes on disk due to this operation

        /// <summary>
        /// Holds null rather than an empty array when Create received no changes.
        /// </summary>
        [SerializedObject]
        public abstract OperationChange[] PendingChanges { get; set; }

        // Any Serializable type
        [SerializedObject]
        public abstract long[] AlbumIDs { get; set; }

        [SerializedObject]
        public abstract long[] SectionIDs { get; set; }

        [SerializedObject]
        public abstract long[] ImageIDs { get; set; }

        [SerializedObject]
        public abstract long[] RenditionIDs { get; set; }

        [SerializedObject]
        public abstract long[] AudioClipIDs { get; set; }

        // These JIT calculated properties are for backwards compatibility only. Use the *ID[] list arrays when possible.
        private T? FirstValue<T>(T[] list) where T : struct
        {
            // A null or empty array gives null. Otherwise the first element is returned, so
            // AlbumIDs {7, 9} gives AlbumID 7 and the 9 cannot be seen through AlbumID.
            if (list == null || list.Length == 0)
                return null;
            return list[0];
        }

        /// <summary>
        /// This reads only the first id. Callers handling several albums must read AlbumIDs.
        /// </summary>
        public long? AlbumID
        {
            get
            {
                return FirstValue(AlbumIDs);
            }
        }

        public long? SectionID
        {
            get
            {
                return FirstValue(SectionIDs);
            }
        }

        public long? ImageID
        {
            get
            {
                return FirstValue(ImageIDs);
            }
        }

        public long? RenditionID
        {
            get
            {
                return FirstValue(RenditionIDs);
            }
        }

        public long? AudioClipID
        {
            get
            {
                return FirstValue(AudioClipIDs);
            }
        }

        // Type parameters for an operation
        [SerializedObject]
        public abstract OperationParameters Parameters { get; set; }

        public override long PrimaryKey { get { return UniqueID; } set { UniqueID = value; } }

        public override void RemoveFromMemoryCache()
        {
            DataCache.RemoveFromMemoryCache<Operation>(UniqueID);
        }

        /// <summary>
        /// The (long[])null casts select the array overload. A bare null would be ambiguous between
        /// the long? and long[] parameter lists.
        /// </summary>
        public static Operation Create(DataCache dataCache, Type type, OperationPriority priority, OperationChange[] changes)
        {
            return Create(dataCache, type, priority, changes, (long[])null, (long[])null, (long[])null, (long[])null, (long[])null);
        }

        /// <summary>
        /// Each value that is set becomes a one-element array and each missing value becomes null.
        /// For example, imageId 42 becomes ImageIDs {42} and ImageID reads back 42.
        /// </summary>
        public static Operation Create(DataCache dataCache, Type type, OperationPriority priority, OperationChange[] changes,
            long? albumId, long? sectionId, long? imageId, long? renditionId, long? audioClipId)
        {
            return Create(dataCache, type, priority, changes,
                !albumId.HasValue ? null : new[] { albumId.Value },
                !sectionId.HasValue ? null : new[] { sectionId.Value },
                !imageId.HasValue ? null : new[] { imageId.Value },
                !renditionId.HasValue ? null : new[] { renditionId.Value },
                !audioClipId.HasValue ? null : new[] { audioClipId.Value });
        }

        public static Operation Create(DataCache dataCache, Type type, OperationPriority priority, OperationChange[] changes,
            long[] albumIds, long[] sectionIds, long[] imageIds, long[] renditionIds, long[] audioClipIds)
        {
            // Normalize the x[] arrays, zero length means null
            if (changes != null && changes.Length == 0)
                changes = null;
            // Turning empty arrays into null means stored operations and the FirstValue readers
            // only ever need to handle null, never a zero-length array.
            if (albumIds != null && albumIds.Length == 0)
                albumIds = null;
            if (sectionIds != null && sectionIds.Length == 0)
                sectionIds = null;
            if (imageIds != null && imageIds.Length == 0)
                imageIds = null;
            if (renditionIds != null && renditionIds.Length == 0)
                renditionIds = null;
            if (audioClipIds != null && audioClipIds.Length == 0)
                audioClipIds = null;

            Operation operation = Factory.Create<Operation>(dataCache);
            operation.Type = type.ToString();
            operation.SystemType = type;
            // The type passed to Create must carry OperationOpcodeAttribute. Without it opAttr is
            // null and reading Opcode throws a NullReferenceException.
            OperationOpcodeAttribute opAttr = (OperationOpcodeAttribute)Attribute.GetCustomAttribute(type, typeof(OperationOpcodeAttribute));
            operation.Opcode = opAttr.Opcode;
            operation.Priority = priority;
            operation.PendingChanges = changes;

            operation.AlbumIDs = albumIds;
            operation.SectionIDs = sectionIds;
            operation.ImageIDs = imageIds;
            operation.RenditionIDs = renditionIds;
            operation.AudioClipIDs = audioClipIds;

            return operation;
        }

        public override string ToString()
        {
            return string.Format("Operation {0} - {1}", UniqueID, Type);
        }

        // A helper to put an OperationParameters* object into the column as a serialized object
        public void AddParameters(OperationParameters parameters)
        {
            // The serialize-then-deserialize round trip stores a new object graph, so later
            // changes to the caller's parameters object do not reach Parameters. It also throws
            // right away when the parameters contain something that is not serializable.
            BinaryFormatter formatter = DataUtilities.CreateFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, parameters);
                // The stream is rewound so Deserialize reads from the start of what was just
                // written.
                stream.Position = 0;
                Parameters = (OperationParameters)formatter.Deserialize(stream);
            }
        }
    }

    [Serializable]
    public class OperationChange
    {
        public OperationChange() { }

        /// <summary>
        /// An empty property list is stored as null, the same as no list.
        /// </summary>
        public OperationChange(Type targetType, long primaryKey, ChangeType changeType, bool allPropertiesChanged, string[] propertiesChanged)
        {
            if (propertiesChanged != null && propertiesChanged.Length == 0)
                propertiesChanged = null;
            TargetType = targetType;
            PrimaryKey = primaryKey;
            this.ChangeType = changeType;
            AllPropertiesChanged = allPropertiesChanged;
            PropertiesChanged = propertiesChanged;
        }

        public Type TargetType;
        public long PrimaryKey;     // Use a value of 0 if the change effects a whole class (ie, new that can't know it's new PK value)
        public ChangeType ChangeType; // Will only pay attention to AllPropertiesChanged for update
        public bool AllPropertiesChanged;
        public string[] PropertiesChanged;

        /// <summary>
        /// Records a class-wide change with key 0 and no property list.
        /// </summary>
        public static OperationChange Create<T>(ChangeType changeType)
        {
            return new OperationChange(typeof(T), 0, changeType, false, null);
        }

        /// <summary>
        /// Records a class-wide update with AllPropertiesChanged set to true.
        /// </summary>
        public static OperationChange Create<T>(bool allPropertiesChanged)
        {
            return new OperationChange(typeof(T), 0, ChangeType.Update, true, null);
        }

        /// <summary>
        /// Records a class-wide update of the named properties. Calling it with no names leaves
        /// PropertiesChanged null.
        /// </summary>
        public static OperationChange Create<T>(params string[] propertiesChanged)
        {
            return new OperationChange(typeof(T), 0, ChangeType.Update, false, propertiesChanged);
        }

        public static OperationChange Create<T>(long primaryKey, ChangeType changeType)
        {
            // For example, ChangeType.Update gives true and ChangeType.Delete gives false.
            bool allPropertiesChanged = (changeType == ChangeType.Update);   // Ignored for new and delete
            return new OperationChange(typeof(T), primaryKey, changeType, allPropertiesChanged, null);
        }

        /// <summary>
        /// Records an update of one object with AllPropertiesChanged set to true.
        /// </summary>
        public static OperationChange Create<T>(long primaryKey, bool allPropertiesChanged)
        {
            return new OperationChange(typeof(T), primaryKey, ChangeType.Update, true, null);
        }

        /// <summary>
        /// Records an update of the named properties of one object.
        /// </summary>
        public static OperationChange Create<T>(long primaryKey, params string[] propertiesChanged)
        {
            return new OperationChange(typeof(T), primaryKey, ChangeType.Update, false, propertiesChanged);
        }
    }
}
