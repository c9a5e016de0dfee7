/*
 * Downloads the thumbnails for a list of styles and stores them in the misc cache. For each style
 * ID, TryFetch retrieves the standard and mono thumbnails over HTTP with retries. Whichever ones
 * arrive are written under keys from MiscCache.GetKey, and the cache is told whether the style got
 * any thumbnail. The operation runs at low priority.
 */
using System;
using System.Net;

using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
	[Ephemeral]
	[OperationOpcodeAttribute(OperationOpcode.RetrieveStyles, IsWrite = false)]
	public class RetrieveStylesImpl : OperationImpl
	{
		/// <summary>
		/// The template is filled with the style ID and the numeric value of the thumbnail type.
		/// </summary>
		const string StyleUrl = "http://albums.meldatec.com/psimages/shared/StyleThumb.{0}.{1}.gif";

		public RetrieveStylesImpl(Cache cache, Operation operation)
			: base(cache, operation)
		{
		}

		public static Operation Create(DataCache dataCache, long[] styleIds, int[] versions)
		{
			Operation op = Operation.Create(dataCache, typeof(RetrieveStylesImpl), OperationPriority.Low, null);
			RetrieveStylesParameters parameters = new RetrieveStylesParameters();
			parameters.StyleIDs = styleIds;
			parameters.Versions = versions;

			op.AddParameters(parameters);
			return op;
		}

		/// <summary>
		/// Makes up to four attempts, reporting each exception through NetworkFailure, and returns
		/// null instead of throwing once the fourth one fails.
		/// </summary>
		private byte[] TryFetch(System.Net.WebClient client, long styleId, StyleThumbnailType type)
		{
			byte[] rv;
			string url;

			for (int retry = 0; retry <= 3; retry++)
			{
				try
				{
					url = string.Format(StyleUrl, styleId, (int)type);
					rv = client.DownloadData(url);
				}
				catch (System.Exception ex)
				{
					NetworkFailure(ex);

					if (retry == 3)
						return null;
					else
						continue;
				}

				return rv;
			}

			return null;
		}

        protected override OperationResult ExecuteCore()
        {
			// The styleIds and versions arrays are read by the same index, so versions must be at
			// least as long as styleIds.
			var p = Operation.Parameters as RetrieveStylesParameters;
			long[] styleIds = p.StyleIDs;
			int[] versions = p.Versions;
			if (!AssertParameter(styleIds != null))
				return ParameterError("styleIds == null");
			if (!AssertParameter(versions != null))
				return ParameterError("versions == null");

			WebClient client = new WebClient();
			// Requests are sent with the current user's default network credentials.
			client.Credentials = CredentialCache.DefaultNetworkCredentials;

			for (int i = 0; i < styleIds.Length; i++)
			{
				long styleId = styleIds[i];
				int version = versions[i];

				// Both thumbnails are attempted independently, so one can succeed while the other
				// fails.
				byte[] standardThumb = TryFetch(client, styleId, StyleThumbnailType.Standard);
				byte[] monoThumb = TryFetch(client, styleId, StyleThumbnailType.Mono);

                // A style that is not in the data cache is skipped after fetching and gets no
                // notification.
                var style = Cache.DataCache.GetObject<ServiceStyle>(Connection, styleId, 0);
				if (style != null)
				{
					// Getting either thumbnail counts as a success; only when both are null is the
					// style reported as not retrieved.
					if (standardThumb != null || monoThumb != null)
					{
						if (standardThumb != null)
						{
							var key = MiscCache.GetKey(style, StyleThumbnailType.Standard);
							Cache.MiscCache.Write(key, standardThumb);
						}

						if (monoThumb != null)
						{
							var key = MiscCache.GetKey(style, StyleThumbnailType.Mono);
							Cache.MiscCache.Write(key, monoThumb);
						}

						Cache.OnStyleRetrieved(style, true);
					}
					else
						Cache.OnStyleRetrieved(style, false);
				}
			}

			return OperationResult.Success;
		}

		protected override FailureState OnFailure()
		{
			RequestValidate<ServiceStyle>();

			return FailureState.Recoverable;
		}
	}
}
