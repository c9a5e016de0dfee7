/*
 * Maps one row of the ImageRenditions table to an object and back, and converts it to and from the
 * media service's ImageRendition record. Rows are read by column index in LoadFrom. Each
 * DatabaseBacking attribute's ordinal matches the index LoadFrom reads for that property, with
 * UniqueID at 0. Property setters raise a change notification only when the value actually
 * changes, while LoadFrom writes the fields directly and then calls OnLoad. ConvertTo and the
 * service constructor exchange only the rendition's shape and quality data; the local keys and
 * flags stay local.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using Meldatec.Backend;
using Meldatec.MediaService;
namespace Meldatec.ObjectModel.Implementations
{
  /// <summary>
  /// A rendition of one image, linked to it through ImageID; it has no child relations of its own
  /// to load.
  /// </summary>
  [Serializable]
  public class LocalImageRenditionImpl : LocalImageRendition
  {
    #region database members

    // mapped to attributes for column ImageID on table ImageRenditions
    private Int64 _ImageID;
    // mapped to attributes for column RenditionType on table ImageRenditions
    private ImageRenditionType _RenditionType;
    // mapped to attributes for column Width on table ImageRenditions
    private Int32 _Width;
    // mapped to attributes for column Height on table ImageRenditions
    private Int32 _Height;
    // mapped to attributes for column FileSize on table ImageRenditions
    private Int64 _FileSize;
    // mapped to attributes for column Quality on table ImageRenditions
    private Int32 _Quality;
    // mapped to attributes for column MediaType on table ImageRenditions
    private RenditionMediaType _MediaType;
    // mapped to attributes for column IsPresent on table ImageRenditions
    private Boolean _IsPresent;
    // mapped to attributes for column IsImport on table ImageRenditions
    private Boolean _IsImport;
    // mapped to attributes for column UniqueID on table ImageRenditions
    private Int64 _UniqueID;
    // mapped to attributes for column ServiceID on table ImageRenditions
    private System.Nullable<Int64> _ServiceID;
    #endregion

    #region generation time constructors

    public LocalImageRenditionImpl()
    {
    }
    public LocalImageRenditionImpl( DataCache dataCache )
    {
      DataCache = dataCache;
    }
    /// <summary>
    /// Copies only the service-side fields, so ImageID, UniqueID, IsPresent and IsImport keep their
    /// defaults (0 and false) until the caller or a later load sets them.
    /// </summary>
    public LocalImageRenditionImpl( DataCache dataCache, ImageRendition source )
    {
      DataCache = dataCache;
      // read from the service object
      _ServiceID = source.rendition_id;
      _RenditionType = source.rendition_type;
      _Width = source.width;
      _Height = source.height;
      _FileSize = source.filesize;
      _Quality = source.quality;
      _MediaType = source.media_type;
    }
    #endregion

    #region database accessors

    /// <summary>
    /// Each setter returns early when the value is unchanged, so assigning the same value raises no
    /// RaisePropertyChanged; otherwise the old and new values are both passed on.
    /// </summary>
    [DatabaseBacking( 1, typeof( Int64 ) )]
    public override Int64 ImageID
    {
      get
      {
        return _ImageID;
      }
      set
      {
        if ( _ImageID == value ) return;
        Int64 oldVal = _ImageID;
        _ImageID = value;
        RaisePropertyChanged( "ImageID", oldVal, value );
      }
    }
    /// <summary>
    /// Backed by a Byte column, so LoadFrom reads a byte and casts it to the enum; an enum value
    /// above 255 could not round-trip.
    /// </summary>
    [DatabaseBacking( 2, typeof( Byte ) )]
    public override ImageRenditionType RenditionType
    {
      get
      {
        return _RenditionType;
      }
      set
      {
        if ( _RenditionType == value ) return;
        ImageRenditionType oldVal = _RenditionType;
        _RenditionType = value;
        RaisePropertyChanged( "RenditionType", oldVal, value );
      }
    }
    [DatabaseBacking( 3, typeof( Int32 ) )]
    public override Int32 Width
    {
      get
      {
        return _Width;
      }
      set
      {
        if ( _Width == value ) return;
        Int32 oldVal = _Width;
        _Width = value;
        RaisePropertyChanged( "Width", oldVal, value );
      }
    }
    [DatabaseBacking( 4, typeof( Int32 ) )]
    public override Int32 Height
    {
      get
      {
        return _Height;
      }
      set
      {
        if ( _Height == value ) return;
        Int32 oldVal = _Height;
        _Height = value;
        RaisePropertyChanged( "Height", oldVal, value );
      }
    }
    [DatabaseBacking( 5, typeof( Int64 ) )]
    public override Int64 FileSize
    {
      get
      {
        return _FileSize;
      }
      set
      {
        if ( _FileSize == value ) return;
        Int64 oldVal = _FileSize;
        _FileSize = value;
        RaisePropertyChanged( "FileSize", oldVal, value );
      }
    }
    [DatabaseBacking( 6, typeof( Int32 ) )]
    public override Int32 Quality
    {
      get
      {
        return _Quality;
      }
      set
      {
        if ( _Quality == value ) return;
        Int32 oldVal = _Quality;
        _Quality = value;
        RaisePropertyChanged( "Quality", oldVal, value );
      }
    }
    [DatabaseBacking( 7, typeof( Int32 ) )]
    public override RenditionMediaType MediaType
    {
      get
      {
        return _MediaType;
      }
      set
      {
        if ( _MediaType == value ) return;
        RenditionMediaType oldVal = _MediaType;
        _MediaType = value;
        RaisePropertyChanged( "MediaType", oldVal, value );
      }
    }
    [DatabaseBacking( 8, typeof( Boolean ) )]
    public override Boolean IsPresent
    {
      get
      {
        return _IsPresent;
      }
      set
      {
        if ( _IsPresent == value ) return;
        Boolean oldVal = _IsPresent;
        _IsPresent = value;
        RaisePropertyChanged( "IsPresent", oldVal, value );
      }
    }
    [DatabaseBacking( 9, typeof( Boolean ) )]
    public override Boolean IsImport
    {
      get
      {
        return _IsImport;
      }
      set
      {
        if ( _IsImport == value ) return;
        Boolean oldVal = _IsImport;
        _IsImport = value;
        RaisePropertyChanged( "IsImport", oldVal, value );
      }
    }
    /// <summary>
    /// Ordinal 0 is the first column of the row; ConvertTo does not send this key to the service.
    /// </summary>
    [DatabaseBacking( 0, typeof( Int64 ) )]
    public override Int64 UniqueID
    {
      get
      {
        return _UniqueID;
      }
      set
      {
        if ( _UniqueID == value ) return;
        Int64 oldVal = _UniqueID;
        _UniqueID = value;
        RaisePropertyChanged( "UniqueID", oldVal, value );
      }
    }
    /// <summary>
    /// A null value means no service id is known; ConvertTo then leaves rendition_id unset on the
    /// outgoing record.
    /// </summary>
    [DatabaseBacking( 10, typeof( Int64 ) )]
    public override System.Nullable<Int64> ServiceID
    {
      get
      {
        return _ServiceID;
      }
      set
      {
        if ( _ServiceID == value ) return;
        System.Nullable<Int64> oldVal = _ServiceID;
        _ServiceID = value;
        RaisePropertyChanged( "ServiceID", oldVal, value );
      }
    }
    #endregion

    #region service operations

    /// <summary>
    /// Stores the given cache on this object as a side effect, then builds a new service record
    /// from the current fields; ImageID, UniqueID, IsPresent and IsImport are not part of it.
    /// </summary>
    public override ImageRendition ConvertTo( DataCache dataCache )
    {
      DataCache = dataCache;

      ImageRendition retVal = new ImageRendition();
      if ( _ServiceID != null ) retVal.rendition_id = _ServiceID.Value;
      retVal.rendition_type = _RenditionType;
      retVal.width = _Width;
      retVal.height = _Height;
      retVal.filesize = _FileSize;
      retVal.quality = _Quality;
      retVal.media_type = _MediaType;


      return retVal;
    }
    #endregion

    #region load time operations

    /// <summary>
    /// Assigns fields rather than properties, so loading raises no change notifications. Only
    /// column 10 is checked for DBNull; the other typed getters expect every remaining column to
    /// hold a value.
    /// </summary>
    public override Boolean LoadFrom( IDataReader reader )
    {
      _ImageID = reader.GetInt64( 1 );
      // Column 2 is read as a byte to match the Byte backing type declared on RenditionType.
      _RenditionType = ( ImageRenditionType )reader.GetByte( 2 );
      _Width = reader.GetInt32( 3 );
      _Height = reader.GetInt32( 4 );
      _FileSize = reader.GetInt64( 5 );
      _Quality = reader.GetInt32( 6 );
      _MediaType = ( RenditionMediaType )reader.GetInt32( 7 );
      _IsPresent = reader.GetBoolean( 8 );
      _IsImport = reader.GetBoolean( 9 );
      _UniqueID = reader.GetInt64( 0 );
      _ServiceID = reader.IsDBNull( 10 ) ? null : new System.Nullable<Int64>( reader.GetInt64( 10 ) );
      // Runs after every field is filled, so the hook sees a complete row.
      OnLoad();
      return true;
    }
    public override Boolean ReadRelations( DataConnection dc,
                                           int maxDepth )
    {
      // A depth of zero or less skips the OnReadRelations hook entirely; the method returns true
      // on every path.
      if ( maxDepth <= 0 ) return true;
      OnReadRelations( dc );
      return true;
    }
    #endregion
  }
}
