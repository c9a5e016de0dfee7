/*
 * Gathers everything a login attempt produces into one immutable object: network reachability, the
 * service return code, the loaded cache with its status and message, and the credentials used.
 */
using Meldatec.Credentials;
using Meldatec.MediaService;

namespace Meldatec
{
	public class LoginResult
	{
		public readonly bool NetworkFound;
		public readonly ReturnCode ReturnCode;
		public readonly Cache Cache;
		public readonly bool CacheOk;
		public readonly CacheLoadResult LoadResult;
		public readonly string LoadMessage;
		public readonly UserCredentials Credentials;

		public LoginResult(bool networkFound, ReturnCode returnCode, Cache cache, bool cacheOk, CacheLoadResult loadResult, string loadMessage, UserCredentials credentials)
		{
			NetworkFound = networkFound;
			ReturnCode = returnCode;
			Cache = cache;
			CacheOk = cacheOk;
			LoadResult = loadResult;
			LoadMessage = loadMessage;
			Credentials = credentials;
		}

		/// <summary>
		/// A login counts as successful only when the network was found, the service returned
		/// Success and the cache loaded; LoadResult and LoadMessage do not affect it.
		/// </summary>
		public bool Successful {
			get {
				return NetworkFound && ReturnCode == ReturnCode.Success && CacheOk;
			}
		}
	}
}
