/*
 * SearchEngine prepares a SearchQuery and, when preparation succeeds, returns an unstarted
 * SearchContext. Start runs a background thread that searches the local data cache for albums,
 * sections and images, raising Hit once for each non-empty batch. For image searches it also sends
 * an asynchronous remote search when some local albums are not present. The thread then blocks on
 * a ManualResetEvent until the service callback sets it, and finally raises StatusChanged with
 * Completed, Cancelled or Failed. Handlers should be attached before Start, because the thread
 * raises events as soon as it runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Meldatec.Diagnostics;
using Meldatec.ObjectModel;
using Meldatec.MediaService;

namespace Meldatec.Backend
{
	#region public class SearchEngine
	
	public class SearchEngine
	{
		private Cache _cache;

		public SearchEngine( Cache cache )
		{
			_cache = cache;
		}

		/// <summary>
		/// Returns null when Prepare rejects the query. The caller still has to call Start on the
		/// returned context.
		/// </summary>
		public SearchContext BeginSearch( SearchQuery query )
		{
			if( !query.Prepare() ) return null;

			SearchContext context = new SearchContext( _cache, query );
			return context;
		}
	}

	#endregion

	#region public class SearchResult

	/// <summary>
	/// Local hits carry only UniqueID, which holds an album, section or image id from the data
	/// cache. Remote hits instead carry the service objects, the image URL, and ServiceID.
	/// </summary>
	public class SearchResult
	{
		public SearchResultType Type;
		public bool IsLocal;
		public long? UniqueID;
		public long? ServiceID;

		public Album RemoteAlbum;
		public Section RemoteSection;
		public ImageInfo RemoteImage;
		public string RemoteImageUrl;

		public SearchResult( SearchResultType type, bool isLocal, long? uniqueId, long? serviceId )
		{
			Type = type;
			IsLocal = isLocal;
			UniqueID = uniqueId;
			ServiceID = serviceId;
		}

		/// <summary>
		/// Remote-hit constructor: it reads image.image_id into ServiceID and leaves UniqueID null.
		/// </summary>
		public SearchResult( SearchResultType type, Album album, Section section, ImageInfo image, string imageUrl )
		{
			Type = type;
			IsLocal = false;
			ServiceID = image.image_id;
			RemoteAlbum = album;
			RemoteSection = section;
			RemoteImage = image;
			RemoteImageUrl = imageUrl;
		}
	}

	#endregion

	#region public class SearchContext
	
	public class SearchContext
	{
		private Cache _cache;
		private Thread _thread;
		private SearchStatus _status;
		/// <summary>
		/// Cancel sets this flag from the caller's thread, and the worker reads it only before each
		/// step. Cancel therefore does not release a wait that is already in progress for the
		/// remote result.
		/// </summary>
		private bool _cancel;
		/// <summary>
		/// Set when an image search finds local albums that are not present. It is cleared only
		/// when the remote search returns SUCCESS.
		/// </summary>
		private bool _isIncomplete;
		private SearchQuery _query;
		
		public SearchQuery Query { get { return _query; } }
		public SearchStatus Status { get { return _status; } }
		public bool IsCancelling { get { return _cancel; } }
		public bool IsIncomplete { get { return _isIncomplete; } }

		/// <summary>
		/// The worker waits on this event only after it has issued a remote search. The completion
		/// callback sets it on every path: cancelled, error and result.
		/// </summary>
		private ManualResetEvent _remoteSearchEvent = new ManualResetEvent( false );
		private bool _serviceFailed;
		private Exception _serviceException;
		
		public SearchContext( Cache cache, SearchQuery query )
		{
			_cache = cache;
			// Starts as LocalAndRemote even when no remote search is eventually issued.
			_status = SearchStatus.LocalAndRemote;
			_query = query;
		}

		public void Start()
		{
			_thread = new Thread( WorkerThread );
			_thread.Name = "Search Thread";
			_thread.IsBackground = true;
			_thread.Priority = ThreadPriority.BelowNormal;
			_thread.Start();
		}

		public void Cancel()
		{
			_cancel = true;
		}
		
		/// <summary>
		/// The handler is copied to a local first, and any exception it throws is swallowed, so a
		/// subscriber cannot end the worker thread.
		/// </summary>
		private void OnStatusChanged()
		{
			SearchStatusEventHandler handler = StatusChanged;
			if( handler != null )
			{
				try { handler( this, _status ); }
				catch { }
			}
		}

		public event SearchHitEventHandler Hit;

		public event SearchStatusEventHandler StatusChanged;
		
		/// <summary>
		/// Each subscriber receives the batch as a new array.
		/// </summary>
		private void OnSearchHit( List< SearchResult > results )
		{
			SearchHitEventHandler handler = Hit;
			if( handler != null )
			{
				try { handler( this, results.ToArray() ); }
				catch { }
			}
		}

		private void WorkerThread()
		{
			try
			{
				// This is true, for example, when Text is only spaces: the split gives empty
				// strings, and CleanSearchTerms removes them all.
				if( _query.IsEmpty )
				{
					_status = SearchStatus.Completed;
					OnStatusChanged();
					return;
				}
				
				using( DataConnection conn = DataConnection.FromThreadContext( _cache.DataCache ) )
				{
					// The ServiceIDs of local albums that are not present are gathered here. These
					// are the values passed to the remote search.
					LocalRoot localRoot = _cache.GetLocalRoot();
					List<long> missingUniqueIds = new List<long>();
					if( localRoot != null )
					{
						foreach( LocalAlbum la in localRoot.Albums )
						{
							if( la.IsPresent == false && la.ServiceID != null ) missingUniqueIds.Add( la.ServiceID.Value );
						}
					}

					bool searchServer = false;
					if( _query.Mode == SearchMode.All || _query.Mode == SearchMode.Images )
					{
						if( missingUniqueIds.Count > 0 )
						{
							_isIncomplete = true;

							// The remote search also needs an active cache, a session cookie and a
							// service instance. Without them searchServer stays false and
							// IsIncomplete stays true.
							if( _cache.IsActive && !_cancel )
							{
								string cookie = _cache.SessionCookie;
								long userId = _cache.UserID;
								MediaService.MediaService service = _cache.GetService( false );
								if( cookie != null && service != null )
								{
									// The request sends the raw Text, not the parsed Terms. The
									// remote side is then left to interpret any quotes.
									SearchRequest search = new SearchRequest();
									search.searchString = _query.Text;
									search.searchFilenames = _query.SearchFilenames;
									search.excludeFilePaths = !_query.IncludeFullFilePaths;
									search.searchCaptions = _query.SearchCaptions;
									search.searchAlbumNames = false;
									search.searchAlbumDescriptions = false;

									// The handler is attached before SearchAsync so the completion
									// cannot be missed. service_SearchCompleted detaches it.
									service.SearchCompleted += new SearchCompletedEventHandler( service_SearchCompleted );
									service.SearchAsync( cookie, userId, search, missingUniqueIds.ToArray() );
									searchServer = true;
								}
							}
						}
					}

					// Local searches run in the order albums, sections, images. Each one gets its
					// own cancellation check and its own Hit batch.
					if( _query.Mode == SearchMode.All || _query.Mode == SearchMode.Albums )
					{
						if( !_cancel )
						{
							long[] albumIds = conn.DataCache.SearchAlbums( conn, _query.Terms );
							if( albumIds != null && albumIds.Length > 0 )
							{
								List<SearchResult> results = new List<SearchResult>();
								foreach( long albumId in albumIds )
								{
									results.Add( new SearchResult( SearchResultType.Album, true, albumId, null ) );
								}
								OnSearchHit( results );
							}
						}

						if( !_cancel )
						{
							long[] sectionIds = conn.DataCache.SearchSections( conn, _query.Terms );
							if( sectionIds != null && sectionIds.Length > 0 )
							{
								List<SearchResult> results = new List<SearchResult>();
								foreach( long sectionId in sectionIds )
								{
									results.Add( new SearchResult( SearchResultType.Section, true, sectionId, null ) );
								}
								OnSearchHit( results );
							}
						}
					}

					if( _query.Mode == SearchMode.All || _query.Mode == SearchMode.Images )
					{
						if( !_cancel )
						{
							long[] imageIds = conn.DataCache.SearchImages( conn, _query.Terms, _query.SearchCaptions, _query.SearchFilenames, _query.IncludeFullFilePaths );
							if( imageIds != null && imageIds.Length > 0 )
							{
								List<SearchResult> results = new List<SearchResult>();
								foreach( long imageId in imageIds )
								{
									results.Add( new SearchResult( SearchResultType.Image, true, imageId, null ) );
								}
								OnSearchHit( results );
							}
						}
					}

					// Once the local searches finish, the status moves to RemoteOnly and the
					// thread blocks until the callback sets the event.
					if( searchServer )
					{
						try
						{
							_status = SearchStatus.RemoteOnly;
							OnStatusChanged();
							_remoteSearchEvent.WaitOne();
						}
						catch( ThreadAbortException ){}
						catch( ThreadInterruptedException ){}
					}
				}

				// Cancelled takes precedence over Failed, which takes precedence over Completed. A
				// cancelled run therefore does not report a service error.
				if( _cancel ) _status = SearchStatus.Cancelled;
				else if( _serviceFailed )
				{
					Reporter.Report( ReportEvent.FromException( _cache.Credentials, "Search Worker", _serviceException, true ), true );
					_status = SearchStatus.Failed;
				}
				else _status = SearchStatus.Completed;
				OnStatusChanged();
			}
			catch( Exception ex )
			{
				// Any other exception, including one thrown while the data connection is opened,
				// is reported and ends the search as Failed.
				Reporter.Report( ReportEvent.FromException( _cache.Credentials, "Search Worker", ex, true ), true );
				_status = SearchStatus.Failed;
				OnStatusChanged();
			}
		}

		/// <summary>
		/// This callback can run while local searches are still in progress. It detaches itself,
		/// and a non-SUCCESS return code leaves IsIncomplete true without marking failure.
		/// </summary>
		private void service_SearchCompleted( object sender, SearchCompletedEventArgs e )
		{
			MediaService.MediaService service = (MediaService.MediaService)sender;
			service.SearchCompleted -= new SearchCompletedEventHandler( service_SearchCompleted );

			if( e.Cancelled )
			{
				_remoteSearchEvent.Set();
				return;
			}
			if( e.Error != null )
			{
				_serviceFailed = true;
				_serviceException = e.Error;
				_remoteSearchEvent.Set();
				return;
			}

			ReturnCode returnCode = e.Result;
			ClientSearchResult results = e.results;
			if( returnCode == ReturnCode.SUCCESS )
			{
				if( results.Hits != null && results.Hits.Length > 0 )
				{
					// Returned albums, sections and images are indexed by id so that each image
					// hit can be resolved to its objects.
					Dictionary< long, Album > albums = new Dictionary<long, Album>( results.Albums.Length );
					Dictionary< long, Section > sections = new Dictionary<long, Section>( results.Sections.Length );
					Dictionary< long, ImageInfo > images = new Dictionary<long, ImageInfo>( results.Images.Length );

					foreach( Album album in results.Albums ) albums[album.album_id] = album;
					foreach( Section section in results.Sections ) sections[section.section_id] = section;
					foreach( ImageInfo image in results.Images ) images[image.image_id] = image;

					List< SearchResult > searchResults = new List<SearchResult>( results.Hits.Length );
					foreach( ClientSearchHit hit in results.Hits )
					{
						// Only Image hits become results. Album, Section and any other hit types
						// are skipped.
						switch( hit.Type )
						{
							case ClientSearchHitType.Album: continue;
							case ClientSearchHitType.Section: continue;
							case ClientSearchHitType.Image: break;
							default: continue;
						}
						searchResults.Add( new SearchResult( SearchResultType.Image, albums[hit.AlbumID], sections[hit.SectionID.Value], images[hit.ImageID.Value], hit.ImageUrl ) );
					}

					if( searchResults.Count > 0 ) OnSearchHit( searchResults );
				}
				// Reached on SUCCESS even when there were no hits.
				_isIncomplete = false;
			}

			_remoteSearchEvent.Set();
		}
	}

	#endregion
	
	#region public class SearchQuery

	public class SearchQuery
	{
		public readonly SearchMode Mode;
		public readonly string Text;
		public bool SearchCaptions;
		public bool SearchFilenames;
		public bool IncludeFullFilePaths;

		/// <summary>
		/// Prepare fills this field. The local data-cache searches use it.
		/// </summary>
		public string[] Terms;

		public SearchQuery( SearchMode mode, string text, bool searchCaptions, bool searchFilenames, bool includeFullFilePaths )
		{
			Mode = mode;
			Text = text;
			SearchCaptions = searchCaptions;
			SearchFilenames = searchFilenames;
			IncludeFullFilePaths = includeFullFilePaths;
		}

		/// <summary>
		/// Rejects Images mode when neither captions nor filenames are searched; otherwise it
		/// parses Text. For example, cat "red fox" dog gives the terms cat, red fox, dog.
		/// </summary>
		public bool Prepare()
		{
			if( Mode == SearchMode.Images && !SearchCaptions && !SearchFilenames )
			{
				return false;
			}
			
			Terms = ParseSearchString( Text );
			Terms = CleanSearchTerms( Terms );

			return true;
		}

		/// <summary>
		/// Also true before Prepare has run, because Terms is still null then.
		/// </summary>
		public bool IsEmpty { get { return Terms == null || Terms.Length == 0; } }

		private static string[] ParseSearchString( string searchString )
		{
			// The first pass records index pairs for the words that open and close each quoted
			// run. A single word such as "fox" gives a pair with the same start and end index.
			List<int> splitPoints = new List<int>();
			List<string> terms = new List<string>( searchString.Split( ' ' ) );

			int currentStartPoint = -1;
			for( int i = 0; i < terms.Count; i++ )
			{
				string term = terms[i];
				if( term.Length > 0 && term[0] == '\"' && currentStartPoint < 0 )
				{
					currentStartPoint = i;
				}
				if( term.Length > 0 && term[term.Length - 1] == '\"' && currentStartPoint >= 0 )
				{
					splitPoints.Add( currentStartPoint );
					splitPoints.Add( i );
					currentStartPoint = -1;
				}
			}

			// The second pass copies the words before each run. It then joins the run's words with
			// spaces and strips the outer quote characters.
			List<string> cleanTerms = new List<string>( splitPoints.Count / 2 );
			if( splitPoints.Count >= 2 )
			{
				int splitIndex = 1;
				int startPoint = splitPoints[0];
				int endPoint = splitPoints[1];
				string nextTerm = string.Empty;
				for( int i = 0; i < terms.Count; i++ )
				{
					string term = terms[i];

					if( i < startPoint )
					{
						cleanTerms.Add( term );
					}
					else if( i >= startPoint && i <= endPoint )
					{
						nextTerm += ( term + " " );
					}

					if( i == endPoint )
					{
						nextTerm = nextTerm.Trim();
						nextTerm = nextTerm.Substring( 1 );
						if( nextTerm.Length > 0 ) nextTerm = nextTerm.Substring( 0, nextTerm.Length - 1 );
						cleanTerms.Add( nextTerm.Trim() );
						nextTerm = "";
						if( splitPoints.Count > splitIndex + 1 )
						{
							startPoint = splitPoints[splitIndex + 1];
							endPoint = splitPoints[splitIndex + 2];
							splitIndex += 2;
						}
						else
						{
							// These sentinel values send every word after the last run through the
							// i < startPoint branch.
							startPoint = 99999;
							endPoint = 99999;
						}
					}
				}
			}

			// With no complete quoted run, the raw split words are returned, so an unclosed "red
			// fox gives "red and fox.
			if( cleanTerms.Count > 0 ) return cleanTerms.ToArray();
			return terms.ToArray();
		}

		/// <summary>
		/// Trims each term and drops blank ones. The words from a b separated by two spaces split
		/// into a, an empty string, and b, which becomes a and b.
		/// </summary>
		private static string[] CleanSearchTerms( string[] searchTerms )
		{
			List<string> cleanTerms = new List<string>( searchTerms.Length );

			foreach( string term in searchTerms )
			{
				if( term.Trim().Length > 0 ) cleanTerms.Add( term.Trim() );
			}

			return cleanTerms.ToArray();
		}
	}

	#endregion
}
