/*
 * Drag-and-drop support for images, sections and albums. Serializable reference classes carry
 * album, section and image ids under their own registered data formats. HandleImageDragIn reads an
 * incoming IDataObject and sends it one of two ways. An in-app image set is reordered within its
 * own section, or moved or copied between sections through the Cache. Dropped files, including
 * virtual files written to the temp folder from a file group descriptor, are passed to
 * ImportHelpers.TryImport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Meldatec.Backend;
using Meldatec.Collections;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI.Dialogs;
using MeldatecUtilities;

namespace Meldatec.UI
{
	/// <summary>
	/// Carries one album id under the "Album" kind; the registered format name is what a drop
	/// target checks for.
	/// </summary>
	[Serializable]
	public class AlbumDragReference: DragReference
	{
		public AlbumDragReference( long albumId ): base( "Album", albumId ) {}
		public static readonly DataFormat DataFormat = DataFormats.GetDataFormat( "MeldatecAlbum" );
	}

	/// <summary>
	/// Carries a section id under the "Section" kind, plus the id of the album that holds it.
	/// </summary>
	[Serializable]
	public class SectionDragReference: DragReference
	{
		public long AlbumID;
		public SectionDragReference( long albumId, long sectionId ): base( "Section", sectionId ) { AlbumID = albumId; }
		public static readonly DataFormat DataFormat = DataFormats.GetDataFormat( "MeldatecSection" );
	}

	/// <summary>
	/// Carries any number of image ids from one album and section; the base id is fixed at 0, so
	/// the ids travel only in ImageIDs.
	/// </summary>
	[Serializable]
	public class ImagesDragReference: DragReference
	{
		public long AlbumID;
		public long SectionID;
		public long[] ImageIDs;
		public ImagesDragReference( long albumId, long sectionId, params long[] imageIds ): base( "ImageSet", 0 )
		                                                                                   { AlbumID = albumId; SectionID = sectionId; ImageIDs = imageIds; }
		public static readonly DataFormat DataFormat = DataFormats.GetDataFormat( "MeldatecImageSet" );
	}


	public static class DragHelpers
	{
		public static bool DragOnto( BaseObject target, DragReference reference )
		{
			return false;
		}

		/// <summary>
		/// Every name is only tested for presence by IsValidImageDragIn, so the order of this array
		/// has no effect there.
		/// </summary>
		public static readonly string[] SupportedImageDragFormats = new []
		                                                            {
			                                                            ImagesDragReference.DataFormat.Name,
			                                                            DataFormats.FileDrop,
			                                                            "FileGroupDescriptorW", "FileGroupDescriptor",
			                                                            "FileNameW", "FileName" };

		public static bool IsValidImageDragIn( IDataObject dataObject )
		{
			foreach( string format in SupportedImageDragFormats )
			{
				if( dataObject.GetDataPresent( format ) )
					return true;
			}
			return false;
		}

		/// <summary>
		/// The in-app image set is checked first, so a drag that also offers file formats is
		/// treated as an image move or copy. Among file formats, FileDrop wins, then FileNameW,
		/// FileName, and finally the descriptor group. Import runs only when the first name is
		/// non-empty.
		/// </summary>
		public static void HandleImageDragIn( Window ownerWindow, Cache cache, LocalAlbum targetAlbum, LocalSection targetSection, int? targetOrdinal,
		                                      IDataObject dataObject, ImageDragAction action, bool renameAlbumToFolder )
		{
			if( dataObject.GetDataPresent( ImagesDragReference.DataFormat.Name ) )
			{
				ImagesDragReference imageSet = dataObject.GetData( ImagesDragReference.DataFormat.Name ) as ImagesDragReference;
				if( imageSet == null )
					return;
				HandleImageDragIn( ownerWindow, cache, targetAlbum, targetSection, targetOrdinal, imageSet.AlbumID, imageSet.SectionID, imageSet.ImageIDs, action );
			}
			else
			{
				string[] fileNames = null;
				if( dataObject.GetDataPresent( DataFormats.FileDrop ) )
					fileNames = dataObject.GetData( DataFormats.FileDrop ) as string[];
				else if( dataObject.GetDataPresent( "FileNameW" ) )
					fileNames = new []{ dataObject.GetData( "FileNameW" ) as string };
				else if( dataObject.GetDataPresent( "FileName" ) )
					fileNames = new []{ dataObject.GetData( "FileName" ) as string };
				else if( dataObject.GetDataPresent( "FileGroupDescriptor" ) )
					fileNames = ExtractFileGroup( dataObject );
				if( fileNames!=null && fileNames.Length > 0 && !String.IsNullOrEmpty(fileNames[0]) )
					HandleImageDragIn( ownerWindow, cache, targetAlbum, targetSection, targetOrdinal, fileNames, renameAlbumToFolder );
			}
		}

		/// <summary>
		/// Reads the count and then one fixed-size FILEDESCRIPTOR record per file, taking the
		/// null-terminated name of each. For the Unicode form, record i=1 is read from 4 + 1*592 +
		/// 72 = 668.
		/// </summary>
		private static string[] ExtractFileGroup( IDataObject dataObject )
		{
			string format;
			Encoding encoding;
			bool unicode;
			if( dataObject.GetDataPresent( "FileGroupDescriptorW" ) )
			{
				format = "FileGroupDescriptorW";
				encoding = Encoding.Unicode;
				unicode = true;
			}
			else
			{
				format = "FileGroupDescriptor";
				encoding = Encoding.ASCII;
				unicode = false;
			}
			string tempFolder = Path.GetTempPath();
			// Separators are trimmed so this matches what Path.GetDirectoryName returns for a file
			// directly inside the temp folder.
			string tempFolderFull = Path.GetFullPath( tempFolder ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar );
										
			using( BinaryReader binReader = new BinaryReader( dataObject.GetData( format ) as Stream, encoding ) )
			{
				int nameBegin = unicode ? 72 : 72; //offset of complete filename with/without unicode
				int totalFieldSize = unicode ? 592 : 332; //field size with/without unicode

				int elementCount = binReader.ReadInt32();              //Number of files (length of the FILEDESCRIPTOR array)

				string[] tempNames = new String[elementCount];

				for(int i = 0; i < elementCount; i++)
				{
					//for every file
					binReader.BaseStream.Position = 0x04 + i*totalFieldSize + nameBegin;   //moving to the particular substream: 04=beginning 4 bytes is reserved for size, 72= place in the array of totalbytes for one element

					StringBuilder strb = new StringBuilder(256);                            //emptystring

					//Because the name of the file is not the only thing in the array (we have (id, tme, properties etc.), we must stop reading the elements if the end of the filename is reached
					while(true)
					{
						char c = binReader.ReadChar();
						if(c == '\0') break; //windows strings are always null-terminated

						strb.Append(c);     //append next character to the string
					}
					// Only the file-name part is kept and combined with the temp folder. A name
					// whose full path does not sit directly in that folder is set to null and
					// skipped when writing.
					string tempName = Path.GetFullPath( Path.Combine( tempFolder, Path.GetFileName( strb.ToString() ) ) );
					if( String.Equals( Path.GetDirectoryName( tempName ), tempFolderFull, StringComparison.OrdinalIgnoreCase ) )
						tempNames[i] = tempName;
					else
						tempNames[i] = null;
				}

				const string sourceProp = "FileContents";

				//import the files depending on the number of selected files/elements
				List<string> fileNames = new List<string>( tempNames.Length );
				for( int i = 0; i < tempNames.Length; i++ )
				{
					if( tempNames[i] == null )
						continue;
					// The bytes come from the data object's FileContents entry and are written to
					// the temp name. A write that throws leaves that name out of the result.
					using( MemoryStream contentStream = (MemoryStream)dataObject.GetData( sourceProp ) )
					{
						try
						{
							File.WriteAllBytes( tempNames[i], contentStream.ToArray() );
							fileNames.Add( tempNames[i] );
						}
						catch( Exception )
						{
						}
					}
				}
				// Returns an empty array when nothing was written, which the caller's length check
				// turns into no import; otherwise it returns only the first written file.
				if( fileNames.Count == 0 )
					return new string[0];
				return new []{ fileNames[0] };
			}
		}

		/// <summary>
		/// Returns the ids of sourceList in the order given by stringOrder, dropping any id the
		/// order does not contain. With an order of [5,3,9,1] and a source of [1,5], the result is
		/// [5,1].
		/// </summary>
		private static long[] ReorderSubset( string stringOrder, long[] sourceList )
		{
			long[] allSorted = MeldatecUtilities.StringOrdinal.ToArray( stringOrder );
			List<long> ret = new List<long>(sourceList.Length);
			List<long> sourceAsList = new List<long>(sourceList);
			foreach( long id in allSorted )
			{
				if( sourceAsList.Contains(id) )
					ret.Add(id);
			}
			return ret.ToArray();
		}

		public static void HandleImageDragIn( Window ownerWindow, Cache cache, LocalAlbum targetAlbum, LocalSection targetSection, int? targetOrdinal,
			long sourceAlbumId, long sourceSectionId, long[] imageIds, ImageDragAction action )
		{
			// Stops at once if the write pre-check on the target album fails; nothing is changed.
			if( !CommonCommands.PreWriteCommand( cache, ownerWindow, targetAlbum, "drag items") )
				return;

			// With no section given, the album's first section is the target.
			if( targetSection == null )
				targetSection = targetAlbum.Sections[0];

			// A move within one section is a reorder and never reaches the Cache move or copy
			// calls.
			if( targetAlbum.UniqueID == sourceAlbumId && targetSection.UniqueID == sourceSectionId && action == ImageDragAction.Move )
			{
				imageIds = ReorderSubset( targetSection.LocalOrder, imageIds );
				string imageOrder;
				List<long> imageList;
				Dictionary<long, long> dropDict;
				lock( targetSection.Images.SyncRoot )
				{
					imageList = new List<long>( targetSection.Images.Count );
					dropDict = new Dictionary<long, long>( imageIds.Length );
					foreach( long imageId in imageIds )
						dropDict[imageId] = imageId;
					bool dropAdded = false;
					// targetOrdinal counts positions in the current list, dragged images included.
					// For [A,B,C,D], dragging [B,D] to 1 gives A, then B, D, then C: [A,B,D,C]. A
					// null or out-of-range ordinal appends the block at the end.
					for( int i = 0; i < targetSection.Images.Count; i++ )
					{
						LocalImage existing = targetSection.Images[i];
						if( targetOrdinal != null && i == targetOrdinal && !dropAdded )
						{
							imageList.AddRange( imageIds );
							dropAdded = true;
						}
						if( !dropDict.ContainsKey( existing.UniqueID ) )
							imageList.Add( existing.UniqueID );
					}
					if( !dropAdded )
						imageList.AddRange( imageIds );

					imageOrder = StringOrdinal.FromArray( imageList.ToArray() );

					// The in-memory list is sorted to the new order while the lock is held, and
					// the order string is then stored through the cache.
					StringOrdinal ordering = new StringOrdinal( imageOrder );
					ordering.Sort( targetSection.Images, MemberType.Property, "UniqueID", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public );
				}
				cache.ReorderImages( targetSection, imageOrder );
				return;
			}

			// Reuses the target section object when the ids match; otherwise the source section is
			// loaded and the method quits if it is missing.
			LocalSection sourceSection = sourceSectionId == targetSection.UniqueID ? targetSection : null;

			List<LocalImage> imageList2 = new List<LocalImage>( imageIds.Length );
			long sizeSum = 0;
			using( DataConnection conn = DataConnection.FromThreadContext( cache.DataCache ) )
			{
				if( sourceSection == null )
				{
					sourceSection = cache.DataCache.GetObject<LocalSection>( conn, sourceSectionId, 1 );
					if( sourceSection == null )
						return;
				}

				imageIds = ReorderSubset( sourceSection.LocalOrder, imageIds );
				// Images that fail to load are skipped, and their sizes are kept out of the total
				// used for the capacity check.
				foreach( long id in imageIds )
				{
					LocalImage image = cache.DataCache.GetObject<LocalImage>( conn, id, 1 );
					if( image != null )
					{
						imageList2.Add( image );
						sizeSum += image.OriginalFileSize;
					}
				}
			}
			if( imageList2.Count <= 0 )
				return;
			switch( action )
			{
				case ImageDragAction.Move: cache.MoveImages( sourceAlbumId, sourceSection, imageList2.ToArray(), targetAlbum.UniqueID, targetSection, targetOrdinal ); break;
				case ImageDragAction.Copy:
					LocalRoot local = cache.GetLocalRoot();
					// Users other than VIPPremium are blocked when the copied size plus the space
					// already used would exceed their capacity; they are shown the import gate
					// dialog instead.
					if( local.UserGlobal.Type != RegisteredUserType.VIPPremium && sizeSum + local.TotalSpaceUsed > CommonSettings.User.Capacity )
					{
						new ImportGateDialog( cache, "Copy", sizeSum ){ Owner = ownerWindow }.ShowDialog();
						return;
					}
					cache.CopyImages( sourceAlbumId, sourceSection, imageList2.ToArray(), targetAlbum.UniqueID, targetSection, targetOrdinal );
					break;
			}
		}

		/// <summary>
		/// File drops are handed to the import helper along with the album-rename flag.
		/// </summary>
		public static void HandleImageDragIn( Window ownerWindow, Cache cache, LocalAlbum targetAlbum, LocalSection targetSection, int? targetOrdinal, string[] fileNames, bool renameAlbumToFolder )
		{
			ImportHelpers.TryImport( ownerWindow, cache, targetAlbum, targetSection, targetOrdinal, fileNames, renameAlbumToFolder );
		}
	}
}
