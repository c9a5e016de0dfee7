/*
 * Supplies the concrete object-model classes behind the abstract types. The static constructor
 * installs one FactoryImpl as the inherited Instance, and CreateCore maps a requested abstract
 * type to its Impl class. Setup does nothing itself, but calling it forces the static constructor
 * to run, so Instance is set before any code asks the factory for objects.
 */
using System;
using Meldatec.Backend;
using Meldatec.ObjectModel.Implementations;

namespace Meldatec.ObjectModel
{
	public class FactoryImpl : Factory
	{
		static FactoryImpl()
		{
			Instance = new FactoryImpl();
		}

		public static void Setup() { }

		/// <summary>
		/// Matching is by exact Type equality, so an unlisted type, or a type derived from a listed
		/// one, falls through to NotSupportedException. Each object is built with its parameterless
		/// constructor, so it starts with no DataCache. The cast through object is needed because
		/// the compiler cannot convert an Impl class to an open T directly.
		/// </summary>
		protected override T CreateCore<T>()
		{
			// This kinda sucks
			var id = typeof(T);
			if (id == typeof(LocalFeaturedImage))
				return (T)(object)new LocalFeaturedImageImpl();
			if (id == typeof(DataSystemInfo))
				return (T)(object)new DataSystemInfoImpl();
			if (id == typeof(ServiceGroupMember))
				return (T)(object)new ServiceGroupMemberImpl();
			if (id == typeof(ServicePublicProfile))
				return (T)(object)new ServicePublicProfileImpl();
			if (id == typeof(ServiceUserWebsiteInfo))
				return (T)(object)new ServiceUserWebsiteInfoImpl();
			if (id == typeof(ServiceUserAccountInfo))
				return (T)(object)new ServiceUserAccountInfoImpl();
			if (id == typeof(LocalAlbum))
				return (T)(object)new LocalAlbumImpl();
			if (id == typeof(ServiceStyle))
				return (T)(object)new ServiceStyleImpl();
			if (id == typeof(Operation))
				return (T)(object)new OperationImpl();
			if (id == typeof(ServiceGroupAlbum))
				return (T)(object)new ServiceGroupAlbumImpl();
			if (id == typeof(ServiceGroup))
				return (T)(object)new ServiceGroupImpl();
			if (id == typeof(ServiceUserGlobal))
				return (T)(object)new ServiceUserGlobalImpl();
			if (id == typeof(LocalImageExif))
				return (T)(object)new LocalImageExifImpl();
			if (id == typeof(ServiceUserBillingInfo))
				return (T)(object)new ServiceUserBillingInfoImpl();
			if (id == typeof(LocalRoot))
				return (T)(object)new LocalRootImpl();
			if (id == typeof(LocalAudioClip))
				return (T)(object)new LocalAudioClipImpl();
			if (id == typeof(FullSizeEntry))
				return (T)(object)new FullSizeEntryImpl();
			if (id == typeof(LocalSection))
				return (T)(object)new LocalSectionImpl();
			if (id == typeof(LocalImageRendition))
				return (T)(object)new LocalImageRenditionImpl();
			if (id == typeof(LocalImage))
				return (T)(object)new LocalImageImpl();
			if (id == typeof(ServiceUserEmailAddress))
				return (T)(object)new ServiceUserEmailAddressImpl();

			throw new NotSupportedException();
		}
	}
}
