using System;
using System.Collections.Generic;
using Meldatec.Collections;
using Meldatec.ObjectModel;
using Meldatec.Diagnostics;
using Meldatec.MediaService;

namespace Meldatec.Backend.Queues
{
	public class Prefetcher : IQueue
	{
		private const int
			MaximumMetadataUnits  = 2,
			MaximumRenditionAlbums = 1,
			AverageDesiredDownloadTime = 60,
			MaximumSizePerRun = 10485760,
			MinimumSizePerRun = 262144;

		public readonly Cache Cache;

		public Prefetcher(Cache cache)
		{
			Cache = cache;
		}

		private bool _isWorking;

		public bool IsWorking
		{
			get { return _isWorking; }
		}

		/// <summary>
		/// All conditions must hold together. Prefetching yields whenever the user-driven work or
		/// full size queues are not paused, so background traffic never competes with them.
		/// </summary>
		private bool CanContinue
		{
			get { return
				Connectivity.IsOnlineFast && Cache.IsActive &&
				Cache.WorkQueue.State == QueueState.Paused &&	// Cache work queue performs queries; make sure those finish quickly
				Cache.FullSizeQueue.State == QueueState.Paused;	// Cache full size queue uses network bandwidth; make sure those finish quickly
			}
		}

		#region Fetch methods

		/// <summary>
		/// Pump the prefetcher once. This either fetches metadata or sets of actual images.
		/// The prefetcher will not do both at the same time, *or* anything when also fetching a full size image.
		/// </summary>
		public void PumpOnce()
		{
			if(!CanContinue)
			{
				// Don't do prefetching unless the cache is online with a fast connection, is active, and isn't performing user-initiated tasks
				_isWorking = false;
				_state = QueueState.Paused;
				return;
			}

			_isWorking = true;
			_state = QueueState.Running;

			try
			{
				LocalRoot root = Cache.GetLocalRoot();
				if(root == null)
					return;

				// Metadata comes first, and renditions are considered only in a pump where no
				// album lacked metadata. Large versions are tried before ExtraLarge, and only one
				// kind is requested per pump.
				bool fetchedMetadata = FetchMetadata(root);

				// Fetch renditions when no metadata needs to be fetched
				if(!fetchedMetadata)
				{
					bool fetchedLargeRenditions = FetchRenditions(root, ImageRenditionType.Large);
					if(!fetchedLargeRenditions)
						FetchRenditions(root, ImageRenditionType.ExtraLarge);
				}
			}
			catch(Exception ex)
			{
				Reporter.Report(ReportEvent.FromException(Cache.Credentials, "Prefetcher.PumpOnce", ex, true), false);
			}
			finally
			{
				_isWorking = false;
				_state = QueueState.Paused;
			}
		}

		/// <summary>
		/// Finding and fetching recent albums without metadata (first loop search criteria)
		/// </summary>
		private bool FetchMetadata(LocalRoot root)
		{
	        // Takes the first two albums in root order whose IsPresent is false, i.e. still
	        // lacking metadata.
	        List<LocalAlbum> metaAbsentAlbums = FindRecentAlbums(root, MaximumMetadataUnits, false);
			Log.Write("Prefetcher::FetchMetadata: fetching " + metaAbsentAlbums.Count + " albums");

			foreach(LocalAlbum album in metaAbsentAlbums)
				Cache.RetrieveAlbum(album.UniqueID);

			return metaAbsentAlbums.Count > 0;
		}

		/// <summary>
		/// Finding and fetching missing renditions in recent albums.
		/// 
		/// This function fetches the missing images, trying to fill up an approximately equal amount of time
		/// as how long it takes to show an image when looking through the album.
		/// </summary>
		private bool FetchRenditions(LocalRoot root, ImageRenditionType renditionType)
		{
			FileBin cacheBin = Cache.FileCache[renditionType];

			if(cacheBin != null && cacheBin.MaximumCapacity.HasValue)
			{
				// The bin may exceed its capacity by up to one run's maximum, because a run is
				// sized before its downloads land.
				long caching_space_limit = cacheBin.MaximumCapacity.Value + MaximumSizePerRun;

				if(cacheBin.GetTotalSize() >= caching_space_limit)
					return false;
			}

			double? estimatedSpeed = Connectivity.EstimatedDownloadSpeed;
			// Aims at about 60 seconds of download at the estimated speed, clamped to 256 KiB..10
			// MiB. At 1000 per second, 60000 rises to 262144; at 500000 per second, 30000000 falls
			// to 10485760. With no estimate, the maximum is used.
			long sizeToFetchThisRun =
				estimatedSpeed.HasValue ?
					(long)(estimatedSpeed * AverageDesiredDownloadTime) : MaximumSizePerRun;

			sizeToFetchThisRun = (long)Math.Max(MinimumSizePerRun, Math.Min(sizeToFetchThisRun, MaximumSizePerRun));

			LocalAlbum[] albums = root.Albums.ToArray();
			long totalSizeToFetch = 0;
			int numberOfAlbumsWithFetching = 0;

			// Find albums with missing image renditions (second loop search criteria)
			foreach(LocalAlbum album in albums)
			{
				if(!album.ServiceID.HasValue)
					continue;

				int albumMissingRenditions = 0;
				int albumsMaxRenditions = 0;
				List<long> missingUniqueIDs = new List<long>();
				long totalSizeToFetchInAlbum = 0;

				foreach(LocalSection section in album.Sections)
				{
					if(!section.ServiceID.HasValue)
						continue;

					int sectionMissingRenditions = 0;
					int sectionMaxRenditions = 0;

					foreach(LocalImage image in section.Images)
					{
						if(!image.ServiceID.HasValue)
							continue;

						LocalImageRendition rendition = image.FindRendition(renditionType);

						if(rendition != null)
						{
							sectionMaxRenditions++;

							if(!rendition.IsPresent)
							{
								sectionMissingRenditions++;

								totalSizeToFetchInAlbum += rendition.FileSize;

								missingUniqueIDs.Add(image.UniqueID);
							}
						}
					}

					albumMissingRenditions += sectionMissingRenditions;

					albumsMaxRenditions += sectionMaxRenditions;
				}

				// Albums without any known rendition of this type, or with none missing, do not
				// count toward the album limit.
				if(albumsMaxRenditions == 0 || albumMissingRenditions == 0)	// no image renditions at all in album, or all present
					continue;

				totalSizeToFetch += totalSizeToFetchInAlbum;

				numberOfAlbumsWithFetching++;

				// When every rendition is missing, one album-wide request replaces a list of IDs.
				if(albumMissingRenditions == albumsMaxRenditions)
				{
					// all members of this album has missing renditions, go and get'em
					Cache.RetrieveRenditions(album.UniqueID, renditionType);
				}
				else if(missingUniqueIDs.Count > 1500)
				{
					// there is a large number of missing renditions, so don't try with specified uniqueids!
					Cache.RetrieveRenditions(album.UniqueID, renditionType);
				}
				else if(missingUniqueIDs.Count > 0)
				{
					// The threshold is truncated, so with 15 renditions 13 missing (15 * 0.9 =
					// 13.5 -> 13) already triggers the album-wide request.
					if(albumMissingRenditions >= (int)(albumsMaxRenditions * 0.9))
					{
						// if at least 90% of the renditions are missing, then recover all
						Cache.RetrieveRenditions(album.UniqueID, renditionType);
					}
					else
					{
						// otherwise, recover just the missing renditions at Web Service, so that
						// Web Service does not generate new renditions that we just already know is missing
						Cache.RetrieveRenditions(album.UniqueID, null, missingUniqueIDs.ToArray(), renditionType, false);
					}
				}

				// With the limit at 1, at most one album is requested per pump, whatever the size
				// budget.
				if(numberOfAlbumsWithFetching >= MaximumRenditionAlbums)
					break;	// found enough albums with missing renditions
				if(totalSizeToFetch >= sizeToFetchThisRun)
					break;	// found enough images that should be fetched
			}

			// The result depends on summed FileSize, so missing renditions reporting size 0 give
			// false even after a request was issued, and the caller then moves on to ExtraLarge.
			if(totalSizeToFetch > 0)
			{
				Log.Write("Prefetcher::FetchRenditions: found " + totalSizeToFetch + " bytes to download for type " + renditionType);
				return true;
			}

			return false;
		}

		private List<LocalAlbum> FindRecentAlbums(LocalRoot root, int maximum, bool isPresent)
		{
			List<LocalAlbum> recents = new List<LocalAlbum>(maximum);

   			foreach(LocalAlbum album in root.Albums)
   			{
				if(album.IsPresent == isPresent)
					recents.Add(album);

				if(recents.Count >= maximum)
					break;
   			}

			return recents;
		}
		#endregion

		#region IQueue Members

		public event EventHandler<QueueEventArgs> StateChanged;

		private QueueState _state;

		public QueueState State
		{
			get { return _state; }
			private set
			{
				QueueState oldValue = _state;

				if(oldValue == value)
					return;

				_state = value;

				if(StateChanged != null)
					StateChanged(this, new QueueEventArgs(oldValue, value));
			}
		}

		#endregion
	}
}
