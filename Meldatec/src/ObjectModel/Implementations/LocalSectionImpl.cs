/*
 * Maps one row of the Sections table to an object, converts it to and from the media service's
 * Section record, and loads the section's images and their renditions. LoadFrom reads the row by
 * column index, turning two lead-image columns into one ServiceReference. ReadRelations then
 * fetches the section's images through the DataCache. At depth 2 or more it also fills each
 * image's Renditions with a single joined query. The image list is ordered by LocalOrder before
 * replacing _Images. Conversions call the OnConvertFrom and OnConvertTo hooks after the mapped
 * fields are set, so the hooks can adjust the result.
 */
using System.Xml.Serialization;
using Meldatec.Backend;
using Meldatec.MediaService;
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
namespace Meldatec.ObjectModel.Implementations
{
  /// <summary>
  /// A section of an album, linked through AlbumID, that owns an ordered list of images.
  /// </summary>
  [Serializable]
  public class LocalSectionImpl : LocalSection
  {
    #region database members

    // mapped to attributes for column AlbumID on table Sections
    private Int64 _AlbumID;
    // mapped to attributes for column Name on table Sections
    private string _Name;
    // mapped to attributes for column Description on table Sections
    private string _Description;
    // mapped to attributes for column ImageOrder on table Sections
    private string _ImageOrder;
    // mapped to attributes for column LocalOrder on table Sections
    private string _LocalOrder;
    // mapped to attributes for column SlideshowAudioClipID on table Sections
    private System.Nullable<Int64> _SlideshowAudioClipID;
    // mapped to attributes for column InheritAlbumAudio on table Sections
    private Boolean _InheritAlbumAudio;
    // mapped to attributes for column LeadImageServiceID on table Sections
    private ServiceReference _LeadImage;
    // mapped to attributes for column ImageCount on table Sections
    private Int32 _ImageCount;
    // mapped to attributes for column BackupSize on table Sections
    private Int64 _BackupSize;
    // mapped to attributes for column LocalSize on table Sections
    private Int64 _LocalSize;
    // mapped to attributes for column DeletedDate on table Sections
    private System.Nullable<DateTime> _DeletedDate;
    // mapped to attributes for column UniqueID on table Sections
    private Int64 _UniqueID;
    // mapped to attributes for column ServiceID on table Sections
    private System.Nullable<Int64> _ServiceID;
    #endregion

    #region generation time constructors

    public LocalSectionImpl()
    {
    }
    public LocalSectionImpl( DataCache dataCache )
    {
      DataCache = dataCache;
    }
    /// <summary>
    /// Only service-side fields are copied; AlbumID, LocalOrder, LocalSize and UniqueID keep their
    /// defaults here.
    /// </summary>
    public LocalSectionImpl( DataCache dataCache, Section source )
    {
      DataCache = dataCache;
      // read from the service object
      _ServiceID = source.section_id;
      _Name = source.name;
      _Description = source.descr;
      _ImageOrder = source.image_order;
      _SlideshowAudioClipID = source.slideshow_audio_clip_id;
      _InheritAlbumAudio = source.use_album_audio;
      // Without a lead image id from the service, _LeadImage stays null rather than pointing at an
      // empty reference.
      if ( source.lead_image_id != null )
      {
        _LeadImage = ServiceReference.FromServiceID<LocalImage>( source.lead_image_id.Value );
      }
      _ImageCount = source.num_images;
      _BackupSize = source.backup_size;
      _DeletedDate = source.deleted_date;

      // Called last, so the hook sees every field already copied from the source.
      OnConvertFrom( source );
    }
    #endregion

    #region database accessors

    /// <summary>
    /// Ordinals 0 and 1 belong to UniqueID and ServiceID, so the mapped columns start at 2 and
    /// follow LoadFrom's read order.
    /// </summary>
    [DatabaseBacking( 2, typeof( Int64 ) )]
    public override Int64 AlbumID
    {
      get
      {
        return _AlbumID;
      }
      set
      {
        if ( _AlbumID == value ) return;
        Int64 oldVal = _AlbumID;
        _AlbumID = value;
        RaisePropertyChanged( "AlbumID", oldVal, value );
      }
    }
    [DatabaseBacking( 3, typeof( string ) )]
    public override string Name
    {
      get
      {
        return _Name;
      }
      set
      {
        if ( _Name == value ) return;
        string oldVal = _Name;
        _Name = value;
        RaisePropertyChanged( "Name", oldVal, value );
      }
    }
    [DatabaseBacking( 4, typeof( string ) )]
    public override string Description
    {
      get
      {
        return _Description;
      }
      set
      {
        if ( _Description == value ) return;
        string oldVal = _Description;
        _Description = value;
        RaisePropertyChanged( "Description", oldVal, value );
      }
    }
    [DatabaseBacking( 5, typeof( string ) )]
    public override string ImageOrder
    {
      get
      {
        return _ImageOrder;
      }
      set
      {
        if ( _ImageOrder == value ) return;
        string oldVal = _ImageOrder;
        _ImageOrder = value;
        RaisePropertyChanged( "ImageOrder", oldVal, value );
      }
    }
    [DatabaseBacking( 6, typeof( string ) )]
    public override string LocalOrder
    {
      get
      {
        return _LocalOrder;
      }
      set
      {
        if ( _LocalOrder == value ) return;
        string oldVal = _LocalOrder;
        _LocalOrder = value;
        RaisePropertyChanged( "LocalOrder", oldVal, value );
      }
    }
    [DatabaseBacking( 7, typeof( Int64 ) )]
    public override System.Nullable<Int64> SlideshowAudioClipID
    {
      get
      {
        return _SlideshowAudioClipID;
      }
      set
      {
        if ( _SlideshowAudioClipID == value ) return;
        System.Nullable<Int64> oldVal = _SlideshowAudioClipID;
        _SlideshowAudioClipID = value;
        RaisePropertyChanged( "SlideshowAudioClipID", oldVal, value );
      }
    }
    [DatabaseBacking( 8, typeof( Boolean ) )]
    public override Boolean InheritAlbumAudio
    {
      get
      {
        return _InheritAlbumAudio;
      }
      set
      {
        if ( _InheritAlbumAudio == value ) return;
        Boolean oldVal = _InheritAlbumAudio;
        _InheritAlbumAudio = value;
        RaisePropertyChanged( "InheritAlbumAudio", oldVal, value );
      }
    }
    /// <summary>
    /// Ordinal 9 is the first of two lead-image columns; LoadFrom also consumes column 10 for this
    /// reference, which is why ImageCount starts at 11.
    /// </summary>
    [DatabaseBacking( 9, typeof( Int64 ) )]
    public override ServiceReference LeadImage
    {
      get
      {
        return _LeadImage;
      }
      set
      {
        if ( _LeadImage == value ) return;
        ServiceReference oldVal = _LeadImage;
        _LeadImage = value;
        RaisePropertyChanged( "LeadImage", oldVal, value );
      }
    }
    [DatabaseBacking( 11, typeof( Int32 ) )]
    public override Int32 ImageCount
    {
      get
      {
        return _ImageCount;
      }
      set
      {
        if ( _ImageCount == value ) return;
        Int32 oldVal = _ImageCount;
        _ImageCount = value;
        RaisePropertyChanged( "ImageCount", oldVal, value );
      }
    }
    [DatabaseBacking( 12, typeof( Int64 ) )]
    public override Int64 BackupSize
    {
      get
      {
        return _BackupSize;
      }
      set
      {
        if ( _BackupSize == value ) return;
        Int64 oldVal = _BackupSize;
        _BackupSize = value;
        RaisePropertyChanged( "BackupSize", oldVal, value );
      }
    }
    [DatabaseBacking( 13, typeof( Int64 ) )]
    public override Int64 LocalSize
    {
      get
      {
        return _LocalSize;
      }
      set
      {
        if ( _LocalSize == value ) return;
        Int64 oldVal = _LocalSize;
        _LocalSize = value;
        RaisePropertyChanged( "LocalSize", oldVal, value );
      }
    }
    [DatabaseBacking( 14, typeof( DateTime ) )]
    public override System.Nullable<DateTime> DeletedDate
    {
      get
      {
        return _DeletedDate;
      }
      set
      {
        if ( _DeletedDate == value ) return;
        System.Nullable<DateTime> oldVal = _DeletedDate;
        _DeletedDate = value;
        RaisePropertyChanged( "DeletedDate", oldVal, value );
      }
    }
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
    [DatabaseBacking( 1, typeof( Int64 ) )]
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
    /// Stores the given cache on this object, then fills a new Section from the fields; AlbumID,
    /// LocalOrder, LocalSize and UniqueID are not sent.
    /// </summary>
    public override Section ConvertTo( DataCache dataCache )
    {
      DataCache = dataCache;

      Section retVal = new Section();
      if ( _ServiceID != null ) retVal.section_id = _ServiceID.Value;
      retVal.name = _Name;
      retVal.descr = _Description;
      retVal.image_order = _ImageOrder;
      retVal.slideshow_audio_clip_id = _SlideshowAudioClipID;
      retVal.use_album_audio = _InheritAlbumAudio;
      // Only the reference's ServiceID is sent; a null reference leaves lead_image_id unset.
      if ( _LeadImage != null ) retVal.lead_image_id = _LeadImage.ServiceID;
      retVal.num_images = _ImageCount;
      retVal.backup_size = _BackupSize;
      retVal.deleted_date = _DeletedDate;

      // Runs after the mapped fields, so the hook can override any of them.
      OnConvertTo( retVal );

      return retVal;
    }
    #endregion

    #region load time operations

    /// <summary>
    /// Writes fields directly, so loading raises no change notifications; nullable columns are
    /// checked with IsDBNull and the rest are read with typed getters.
    /// </summary>
    public override Boolean LoadFrom( IDataReader reader )
    {
      _AlbumID = reader.GetInt64( 2 );
      _Name = reader.IsDBNull( 3 ) ? null : ( string )reader.GetValue( 3 );
      _Description = reader.IsDBNull( 4 ) ? null : ( string )reader.GetValue( 4 );
      _ImageOrder = reader.IsDBNull( 5 ) ? null : ( string )reader.GetValue( 5 );
      _LocalOrder = reader.IsDBNull( 6 ) ? null : ( string )reader.GetValue( 6 );
      _SlideshowAudioClipID = reader.IsDBNull( 7 ) ? null : new System.Nullable<Int64>( reader.GetInt64( 7 ) );
      _InheritAlbumAudio = reader.GetBoolean( 8 );
      // Column 9 holds the lead image's album-side id and column 10 its service id; either may be
      // DBNull.
      Int64? tempLeadImageAlbum = reader.IsDBNull( 9 ) ? null : new System.Nullable<Int64>( reader.GetInt64( 9 ) );
      Int64? tempLeadImageSsid = reader.IsDBNull( 10 ) ? null : new System.Nullable<Int64>( reader.GetInt64( 10 ) );
      // A reference is built when at least one id is present, for example album 5 with a null
      // service id. When both are null, _LeadImage is left as it was.
      if ( tempLeadImageAlbum != null || tempLeadImageSsid != null )
        _LeadImage = new ServiceReference( typeof(LocalImage),
                                           tempLeadImageSsid,
                                           tempLeadImageAlbum );
      _ImageCount = reader.GetInt32( 11 );
      _BackupSize = reader.GetInt64( 12 );
      _LocalSize = reader.GetInt64( 13 );
      _DeletedDate = reader.IsDBNull( 14 ) ? null : new System.Nullable<DateTime>( reader.GetDateTime( 14 ) );
      _UniqueID = reader.GetInt64( 0 );
      _ServiceID = reader.IsDBNull( 1 ) ? null : new System.Nullable<Int64>( reader.GetInt64( 1 ) );
      OnLoad();
      return true;
    }
    /// <summary>
    /// The depth controls how far loading goes: 0 or less loads nothing, 1 loads the images, and 2
    /// or more also loads each image's renditions. Returns true on every path.
    /// </summary>
    public override Boolean ReadRelations( DataConnection dc,
                                           int maxDepth )
    {
      if ( maxDepth <= 0 ) return true;
            
      // Requests LocalImage objects by the SectionID column and this section's PrimaryKey, passing
      // 0 as the final argument.
      List<LocalImage> images = DataCache.GetObjects<LocalImage>( dc, "SectionID", PrimaryKey, 0 );

      // Renditions are loaded only at depth 2 or more. For example, maxDepth 1 returns images
      // whose Renditions lists are not touched here.
      if ( maxDepth >= 2 )
      {
        // One query fetches the renditions of every image in the section; sorting by ImageID keeps
        // each image's renditions next to each other in the result.
        dc.Command.CommandText = String.Format( "SELECT sub.* FROM Images AS child INNER JOIN ImageRenditions AS sub ON child.UniqueID=sub.ImageID " +
                                                "WHERE child.SectionID={0} " +
                                                " ORDER BY sub.ImageID", PrimaryKey );
        lock(this)
        {
          // The lambdas create each rendition with the cache, clear a child's Renditions before
          // filling it, append each item, and match a rendition to its image through ImageID.
          OptimizedInnerRead( DataCache, dc, dc.Command, images,
                              ( DataCache ddc ) => new LocalImageRenditionImpl( ddc ), 
                              ( LocalImage child ) => child.Renditions.Clear(), 
                              ( LocalImage child, LocalImageRendition item ) => child.Renditions.Add( item ), 
                              ( LocalImageRendition value ) => value.ImageID );
        }

      }


      // The loaded list replaces _Images only when ChildFillDepth is 0 or less; otherwise the
      // images are fetched but not stored on this section.
      if ( ChildFillDepth <= 0 )
      {
        // A false result from ordering by LocalOrder against UniqueID triggers RequestValidate,
        // but the images are still stored in whatever order they ended up in.
        if ( !OrderRelation( images, _LocalOrder, "UniqueID" ) )
          RequestValidate();
        _Images.ClearAndAdd( images );
      }

      // The hook runs after the images and renditions are in place.
      OnReadRelations( dc );

      return true;
    }
    #endregion
  }
}
