/*
 * Defines queued operations that push local changes to images, sections and albums to the remote
 * media service, plus an internal operation that marks the session active. Most classes pair a
 * static Create, which builds an Operation from OperationChange records, album, section or image
 * IDs and an optional parameters object, with an ExecuteCore that reads those values back.
 * ExecuteCore resolves local IDs to service IDs through base-class properties, sends the cached
 * album version with the call, and stores the versions the service returns. Service calls are
 * retried only when they throw, with four attempts in all. OnFailure requests validation of the
 * affected objects and reports the failure as recoverable.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI;
using Meldatec.Utilities;
using MeldatecUtilities;
using System.IO;

namespace Meldatec.Operations
{
	/// <summary>
	/// Applies one template image's values to many images in a single service call, naming the
	/// fields involved.
	/// </summary>
	[OperationOpcode(OperationOpcode.UpdateImages)]
	public class UpdateImagesImpl : OperationImpl
	{
		public UpdateImagesImpl(Cache cache, Operation operation) : base(cache, operation) { }

		/// <summary>
		/// Creates one OperationChange per image, each carrying the same field names, so the
		/// recorded changes match the fields sent later. The template and fields go into
		/// UpdateImagesParameters, which ExecuteCore reads back from Operation.Parameters. The
		/// album and section are passed as one-element arrays.
		/// </summary>
		public static Operation Create(DataCache dataCache, long albumId, long sectionId, long[] imageIds, LocalImage template, string[] fields)
		{
			OperationChange[] changes = new OperationChange[imageIds.Length];
			for ( int i = 0; i < imageIds.Length; i++ )
			{
				changes[i] = OperationChange.Create<LocalImage>(imageIds[i], fields);
			}
			Operation operation = Operation.Create(dataCache, typeof(UpdateImagesImpl), OperationPriority.Change,
				changes, new long[] { albumId }, new long[] { sectionId }, imageIds, null, null);
			UpdateImagesParameters parameters = new UpdateImagesParameters();
			parameters.Template = template;
			parameters.Fields = fields;
			operation.AddParameters(parameters);
			return operation;
		}

		protected override OperationResult ExecuteCore()
		{
			long? albumId = ServiceAlbumID;
			long? sectionId = ServiceSectionID;
			long[] imageIds = Operation.ImageIDs;
			UpdateImagesParameters parameters = Operation.Parameters as UpdateImagesParameters;
			LocalImage template = parameters.Template;
			string[] fields = parameters.Fields;
			// Each missing input ends the operation with ParameterError before any service call is
			// made.
			if ( !AssertParameter(albumId.HasValue) )
				return ParameterError("albumId == null");
			if ( !AssertParameter(sectionId.HasValue) )
				return ParameterError("sectionId == null");
			if ( !AssertParameter(imageIds != null) )
				return ParameterError("imageIds == null");
			if ( !AssertParameter(template != null) )
				return ParameterError("template == null");
			if ( !AssertParameter(fields != null) )
				return ParameterError("fields == null");

			// ServiceImageIDs gives one nullable service ID per local image ID. If any entry is
			// null, the whole update is refused rather than sending a partial set.
			long?[] resolvedIds = ServiceImageIDs;
			if ( !AssertParameter(resolvedIds.Length == imageIds.Length) )
				return ParameterError("resolvedIds.Length != imageIds.Length");
			if ( !AssertNoNull(resolvedIds, "At least one image ID did not resolve") )
				return ParameterError("some null resolvedIds");
			// Converting to a non-nullable array is only valid because AssertNoNull has just
			// passed.
			long[] resolvedIdsNonNull = ArrayUtils.MakeNonNullable(resolvedIds);

			// The cached album version goes with the update, and the version the service returns
			// replaces it on success.
			int? albumVersion = GetVersion<LocalAlbum>();
			if ( !AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID) )
				return ParameterError("albumVersion == null");

			// The template is converted once, and the same ImageInfo is sent for every resolved
			// image along with the field names.
			ImageInfo serviceImage = template.ConvertTo(Cache.DataCache);
			if ( !AssertParameter(serviceImage != null, "Could not convert image to service type") )
				return ParameterError("serviceImage == null");

			int? newAlbumVersion = null;
			int[] newImageVersions = null;
			ReturnCode result = ReturnCode.GeneralError;
			// tryCount runs from 0 to 3, so there are four attempts. Only exceptions cause a
			// retry, and each one is reported to NetworkFailure. After the fourth exception,
			// ServiceError ends the operation. Any returned code, including a failure code, breaks
			// out at once without a retry.
			for ( int tryCount = 0; tryCount <= 3; tryCount++ ) {
				try {
					result = Service.UpdateImageInfos(SessionCookie, UserID, albumVersion.Value,
						albumId.Value, sectionId.Value, resolvedIdsNonNull, serviceImage,
						fields, out newAlbumVersion, out newImageVersions);
				}
				catch ( Exception ex ) {
					NetworkFailure(ex);
					if ( tryCount == 3 )
						return ServiceError(ex);
					continue;
				}
				break;
			}

			// The service has accepted the change at this point, so a missing or mismatched
			// version ends with SuccessError rather than a parameter error.
			if ( result == ReturnCode.Success ) {
				if ( !AssertParameter(newAlbumVersion.HasValue, "Album version from service is null") )
					return SuccessError("newAlbumVersion == null");
				if ( !AssertParameter(newImageVersions != null, "Image versions from service is null") )
					return SuccessError("newImageVersions == null");
				// Image versions must number one per local image ID, because UpdateVersions pairs
				// them by position with Operation.ImageIDs.
				if ( !AssertParameter(newImageVersions.Length == Operation.ImageIDs.Length, "Image versions from service is null") )
					return SuccessError("newImageVersions.Length != this.Operation.ImageIDs.Length");
				UpdateVersion<LocalAlbum>(newAlbumVersion.Value);
				// Versions are stored against the local IDs in Operation.ImageIDs, not the
				// resolved service IDs.
				Cache.WorkQueue.UpdateVersions<LocalImage>(Connection, Operation.ImageIDs, newImageVersions);
			}
			else
				return GeneralError(result);
			return OperationResult.Success;
		}

		/// <summary>
		/// Requests validation of both the root and the album after a failed update, then lets the
		/// operation be treated as recoverable.
		/// </summary>
		protected override FailureState OnFailure()
		{
			RequestValidate<LocalRoot>();
			RequestValidate<LocalAlbum>();
			return FailureState.Recoverable;
		}
	}

	/// <summary>
	/// Sends a new image order for one section as that section's image_order field.
	/// </summary>
	[OperationOpcode(OperationOpcode.ReorderImages)]
	public class ReorderImagesImpl : OperationImpl
	{
		public ReorderImagesImpl(Cache cache, Operation operation) : base(cache, operation) { }

		/// <summary>
		/// Records a single change on the section's LocalOrder field. The desired order is carried
		/// only by the order of imageIds, and no parameters object is added.
		/// </summary>
		public static Operation Create(DataCache dataCache, long albumId, long sectionId, long[] imageIds)
		{
			OperationChange[] changes = new OperationChange[] {
				OperationChange.Create<LocalSection>(sectionId, "LocalOrder"),
			};
			Operation operation = Operation.Create(dataCache, typeof(ReorderImagesImpl), OperationPriority.Change,
				changes, new long[] { albumId }, new long[] { sectionId }, imageIds, null, null);
			return operation;
		}

		protected override OperationResult ExecuteCore()
		{
			long? albumId = ServiceAlbumID;
			long? sectionId = ServiceSectionID;
			long[] imageIds = Operation.ImageIDs;
			if ( !AssertParameter(albumId.HasValue) )
				return ParameterError("albumId == null");
			if ( !AssertParameter(sectionId.HasValue) )
				return ParameterError("sectionId == null");
			if ( !AssertParameter(imageIds != null) )
				return ParameterError("imageIds == null");

			long?[] resolvedIds = ServiceImageIDs;
			if ( !AssertParameter(resolvedIds.Length == imageIds.Length) )
				return ParameterError("resolvedIds.Length != imageIds.Length");
			// Unlike the field update, unresolved IDs are skipped rather than rejected. For
			// example, resolved IDs [10, null, 12] send the order [10, 12], which keeps the
			// relative order of the images that resolved.
			List<long> list = new List<long>(resolvedIds.Length);
			foreach ( long? id in resolvedIds ) {
				if ( id.HasValue )
					list.Add(id.Value);
			}

			#region Update album
			int? albumVersion = GetVersion<LocalAlbum>();
			if ( !AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID) )
				return ParameterError("albumVersion == null");
			// Only album_id and image_order are filled in, and the call names image_order as its
			// single field.
			Section serviceSection = new Section();
			serviceSection.album_id = albumId.Value;
			serviceSection.image_order = new StringOrdinal(list.ToArray()).ToString();
			int? newAlbumVersion = null;
			ReturnCode result = ReturnCode.GeneralError;
			for ( int tryCount = 0; tryCount <= 3; tryCount++ ) {
				try {
					result = Service.UpdateSections(SessionCookie, UserID, new long[] { sectionId.Value },
						albumVersion.Value, serviceSection,
						new string[] { "image_order" }, out newAlbumVersion);
				}
				catch ( Exception ex ) {
					NetworkFailure(ex);
					if ( tryCount == 3 )
						return ServiceError(ex);
					continue;
				}
				break;
			}

			// A successful reorder changes only the album version; image versions are left as they
			// are.
			if ( result == ReturnCode.Success ) {
				if ( !AssertParameter(newAlbumVersion.HasValue, "Album version from service is null") )
					return OperationResult.SuccessError;
				UpdateVersion<LocalAlbum>(newAlbumVersion.Value);
			}
			else
				return GeneralError(result);
			#endregion // Update album

			return OperationResult.Success;
		}

		protected override FailureState OnFailure()
		{
			RequestValidate<LocalAlbum>();
			return FailureState.Recoverable;
		}
	}

	/// <summary>
	/// Calls SetActive on the login service with the client version. On success it sets up the
	/// cache's service, loads settings and queues validation. On known failure codes it forces
	/// offline mode and queues a message to the user.
	/// </summary>
	[OperationOpcode(OperationOpcode.SetActive, IsInternal = true)]
	[Ephemeral]
	[NoServiceRequired]
	public class SetActiveImpl : OperationImpl
	{
		public SetActiveImpl(Cache cache, Operation operation) : base(cache, operation) { }

		protected override OperationResult ExecuteCore()
		{
			Meldatec.MediaService.MeldatecNode messageNode = null;
			Meldatec.MediaService.MeldatecNode updateNode = null;

			// The login service comes from the static Cache, not from this operation's Service
			// property. If none is available, the operation ends with GeneralError.
			Meldatec.MediaService.MediaService login = Meldatec.Cache.GetLoginService();
			if ( login == null )
				return GeneralError(ReturnCode.GeneralError);

			// Blocks until update detection has completed. If the wait throws, the operation ends
			// as a success without contacting the service.
			if ( !Program.UpdateDetectionCompleted ) {
				try {
					Program.UpdateDetectionEvent.WaitOne();
				}
				catch {
					return OperationResult.Success;
				}
			}

			ReturnCode result = ReturnCode.GeneralError;
			// Uses the same four-attempt retry on exceptions. Exhausting the attempts also clears
			// Cache.IsActive before ServiceError is returned.
			for ( int tryCount = 0; tryCount <= 3; tryCount++ ) {
				try {
					result = login.SetActive(SessionCookie, Meldatec.Cache.ClientVersion, true,
						out messageNode, out updateNode);
				}
				catch ( Exception ex ) {
					NetworkFailure(ex);
					if ( tryCount == 3 ) {
						Cache.IsActive = false;
						return ServiceError(ex);
					}
					continue;
				}
				break;
			}

			string contentHeader = null;
			string contentText = null;
			bool showContactSupport = false;
			bool allowWorkOffline = false;
			bool loginRequired = false;

			// Every non-success code clears IsActive here, including codes that the default branch
			// then turns into GeneralError.
			if ( result != ReturnCode.Success )
				Cache.IsActive = false;

			switch ( result )
			{
				// The message and update nodes returned by SetActive are handed to SetupService.
				case ReturnCode.Success:
					// Enable the service for the cache
					Cache.SetupService(messageNode, updateNode);
					break;

				case ReturnCode.ServiceDown:
					allowWorkOffline = true;
					contentHeader = "Down for Maintenance";
					contentText = "The Meldatec service is currently down for maintenance. Please try again later.";
					break;

				case ReturnCode.BadSession:
					allowWorkOffline = true;
					loginRequired = true;
					contentHeader = "Session Expired";
					contentText = "Your current session has expired.";
					break;

				case ReturnCode.AccountDisabled:
					showContactSupport = true;
					loginRequired = true;
					contentHeader = "Account Disabled";
					contentText = "Your account has been disabled.";
					break;

				// Codes not listed above show no message and skip the offline switch.
				default:
					return GeneralError(result);
			}

			// Only the three handled failure codes set a header, so only they force offline mode
			// and queue the dialog.
			if ( contentHeader != null ) {
				// Force offline even if the user is not allowing us
				Connectivity.ForceOffline();

				BeginShowUserMessage(contentHeader, contentText, showContactSupport, allowWorkOffline, loginRequired);
			}

			// Settings are loaded and validation is queued only after a successful activation,
			// which means after SetupService has run.
			if ( result == ReturnCode.Success ) {
				ApplicationSettings.FromService(Connection, SessionCookie, UserID, login);
				Cache.WorkQueue.EnqueueValidate(Connection);
			}
			return OperationResult.Success;
		}

		// Apart from ExecuteCore, which must load where there is no WPF.
		private void BeginShowUserMessage(string header, string content, bool showContactSupport, bool allowWorkOffline, bool loginRequired)
		{
			// With no WPF Application, no message is shown. BeginInvoke at ApplicationIdle only
			// posts the dialog, so ExecuteCore returns without waiting for the user.
			Application app = Application.Current;
			if ( app != null ) {
				app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
					new ShowUserMessageDelegate(ShowUserMessage), header,
					content, showContactSupport, allowWorkOffline, loginRequired);
			}
		}

		/// <summary>
		/// Matches ShowUserMessage's signature so it can be passed to Dispatcher.BeginInvoke with
		/// the five arguments.
		/// </summary>
		private delegate void ShowUserMessageDelegate(string header, string content, bool showContactSupport, bool allowWorkOffline, bool loginRequired);
		/// <summary>
		/// Runs on the dispatcher thread. Retries stay off while the dialog is open. Buttons are
		/// added in the order offline, sign in, contact support, then close, and only the first
		/// optional button added gets true as its last argument. For BadSession this gives buttons
		/// 0 (true), 1 and 3; for AccountDisabled it gives 1 (true), 2 and 3.
		/// </summary>
		private void ShowUserMessage(string header, string content, bool showContactSupport, bool allowWorkOffline, bool loginRequired)
		{
			// The original setting is saved so that signing in or contacting support can restore
			// it, while continuing offline leaves retries off.
			bool originalAllowRetries = Connectivity.AllowRetries;
			Connectivity.AllowRetries = false;

			List<TaskDialogButtonData> buttons = new List<TaskDialogButtonData>();
			if ( allowWorkOffline )
				buttons.Add(new TaskDialogButtonData(0, "Continue Working Offline", "Changes will not appear on the web until you are online.", true));
			if ( loginRequired )
				buttons.Add(new TaskDialogButtonData(1, "Sign In Again", "Sign in again to continue using Meldatec.", buttons.Count == 0));
			if ( showContactSupport )
				buttons.Add(new TaskDialogButtonData(2, "Contact Support", "View Meldatec support options.", buttons.Count == 0));
			buttons.Add(new TaskDialogButtonData(3, "Close Meldatec"));

			TaskDialogResult tdr = TaskDialog.Show(header, content,
				"Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning,
				true, buttons.ToArray());

			// A dialog closed without a button gives null ButtonData. That case is treated like
			// Close Meldatec and shuts the application down.
			if ( tdr.ButtonData == null || tdr.ButtonData.Value == 3 ) {
				Application app = Application.Current;
				if ( app != null )
					app.Shutdown();
				return;
			}
			// Only IDs 0, 1 and 2 can reach here; 3 and a dialog with no button were handled
			// above.
			switch ( tdr.ButtonData.Value )
			{
				case 0: // Continue working offline
					Connectivity.AllowRetries = false;		// Leave it off
					break;

				// Restores the retry setting, then asks the main window, if one is found, to close
				// with both flags set.
				case 1: // Sign in again
					Connectivity.AllowRetries = originalAllowRetries;
					MainWindow mw = MainWindow.FindMainWindow();
					if ( mw != null ) {
						mw.AttemptClose(true, true);
					}
					break;

				case 2: // Contact support
					Connectivity.AllowRetries = originalAllowRetries;
					BrowserUtils.Launch(BrowserUtils.ContactUri);
					break;
			}
		}
	}

	/// <summary>
	/// Applies one template section's values to several sections of one album in a single service
	/// call.
	/// </summary>
	[OperationOpcode(OperationOpcode.UpdateSections)]
	public class UpdateSectionsImpl : OperationImpl
	{
		public UpdateSectionsImpl(Cache cache, Operation operation) : base(cache, operation) { }

		/// <summary>
		/// Creates one OperationChange per section with the same fields. The section IDs themselves
		/// go to the operation, and no image IDs are passed.
		/// </summary>
		public static Operation Create(DataCache dataCache, long albumId, long[] sectionIds, LocalSection template, string[] fields)
		{
			OperationChange[] changes = new OperationChange[sectionIds.Length];
			for( int i = 0; i < sectionIds.Length; i++ )
			{
				changes[i] = OperationChange.Create<LocalSection>(sectionIds[i], fields);
			}
			Operation operation = Operation.Create(dataCache, typeof(UpdateSectionsImpl), OperationPriority.Change,
				changes, new long[] { albumId }, sectionIds, null, null, null);
			UpdateSectionsParameters parameters = new UpdateSectionsParameters();
			parameters.Template = template;
			parameters.Fields = fields;
			operation.AddParameters(parameters);
			return operation;
		}

		protected override OperationResult ExecuteCore()
		{
			long? albumId = ServiceAlbumID;
			long[] sectionIds = Operation.SectionIDs;
			UpdateSectionsParameters parameters = Operation.Parameters as UpdateSectionsParameters;
			LocalSection template = parameters.Template;
			string[] fields = parameters.Fields;
			if( !AssertParameter(albumId.HasValue) )
				return ParameterError("albumId == null");
			if( !AssertParameter(sectionIds != null) )
				return ParameterError("sectionIds == null");
			if( !AssertParameter(template != null) )
				return ParameterError("template == null");
			if( !AssertParameter(fields != null) )
				return ParameterError("fields == null");

			// Every section must resolve to a service ID, as with images; a single unresolved ID
			// refuses the whole update.
			long?[] resolvedIds = ServiceSectionIDs;
			if( !AssertParameter(resolvedIds.Length == sectionIds.Length) )
				return ParameterError("resolvedIds.Length != sectionIds.Length");
			if( !AssertNoNull(resolvedIds, "At least one section ID did not resolve") )
				return ParameterError("some null resolvedIds");
			long[] resolvedIdsNonNull = ArrayUtils.MakeNonNullable(resolvedIds);

			int? albumVersion = GetVersion<LocalAlbum>();
			if ( !AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID) )
				return ParameterError("albumVersion == null");

			Section serviceSection = template.ConvertTo(Cache.DataCache);
			if ( !AssertParameter(serviceSection != null, "Could not convert section to service type") )
				return ParameterError("serviceSection == null");
			// album_id is set after conversion so that the service section always carries the
			// resolved service album ID.
			serviceSection.album_id = albumId.Value;

			int? newAlbumVersion = null;
			ReturnCode result = ReturnCode.GeneralError;
			for ( int tryCount = 0; tryCount <= 3; tryCount++ ) {
				try {
					result = Service.UpdateSections(SessionCookie, UserID,
						resolvedIdsNonNull, albumVersion.Value, serviceSection,
						fields, out newAlbumVersion);
				}
				catch ( Exception ex ) {
					NetworkFailure(ex);
					if ( tryCount == 3 )
						return ServiceError(ex);
					continue;
				}
				break;
			}

			// Only the album version is returned and stored, because section changes alter the
			// album version.
			if ( result == ReturnCode.Success ) {
				if ( !AssertParameter(newAlbumVersion.HasValue, "Album version from service is null") )
					return SuccessError("newAlbumVersion == null");
				UpdateVersion<LocalAlbum>(newAlbumVersion.Value);
			}
			else
				return GeneralError(result);
			return OperationResult.Success;
		}

		protected override FailureState OnFailure()
		{
			RequestValidate<LocalRoot>();
			RequestValidate<LocalAlbum>();
			return FailureState.Recoverable;
		}
	}

	/// <summary>
	/// Removes a section.
	/// </summary>
	[OperationOpcode(OperationOpcode.RemoveSection)]
	public class RemoveSectionImpl : OperationImpl
	{
		/// <summary>
		/// RemoveSection sends one DeleteSection call. AssumeSuccess then records the image
		/// versions the service returns, while ToPurgatory clears the local files of the section's
		/// images.
		/// </summary>
		public RemoveSectionImpl(Cache cache, Operation operation) : base(cache, operation) { }

		/// <summary>
		/// With AssumeSuccess, only the section delete is recorded. With ToPurgatory, the section
		/// delete is at index 0 followed by one delete per image, so three images give four
		/// changes. Any other mode leaves changes null. The image IDs are also kept in the
		/// parameters for ExecuteCore.
		/// </summary>
		public static Operation Create(DataCache dataCache, long albumId, long sectionId, DeleteMode deleteMode,
			long[] imageIds)
		{
			OperationChange[] changes = null;
			switch ( deleteMode )
			{
				case DeleteMode.AssumeSuccess:
					changes = new OperationChange[] { OperationChange.Create<LocalSection>(sectionId, ChangeType.Delete) };
					break;

				case DeleteMode.ToPurgatory:
				{
					changes = new OperationChange[1 + imageIds.Length];
					changes[0] = OperationChange.Create<LocalSection>(sectionId, ChangeType.Delete);
					for ( int i = 0; i < imageIds.Length; i++ )
					{
						changes[1 + i] = OperationChange.Create<LocalImage>(imageIds[i], ChangeType.Delete);
					}
					break;
				}
			}
			
			Operation operation = Operation.Create(dataCache, typeof(RemoveSectionImpl), OperationPriority.Change,
				changes, new long[] { albumId }, new long[] { sectionId }, imageIds, null, null);
			RemoveSectionParameters parameters = new RemoveSectionParameters();
			parameters.DeleteMode = deleteMode;
			parameters.ImageIDs = imageIds;
			operation.AddParameters(parameters);
			return operation;
		}

		protected override OperationResult ExecuteCore()
		{
			long? albumId = ServiceAlbumID;
			long? sectionId = ServiceSectionID;
			RemoveSectionParameters parameters = Operation.Parameters as RemoveSectionParameters;
			DeleteMode deleteMode = parameters.DeleteMode;
			if ( !AssertParameter(albumId.HasValue) )
				return ParameterError("albumId == null");
			if ( !AssertParameter(sectionId.HasValue) )
				return ParameterError("sectionId == null");

			// Sections alter the album version
			int? albumVersion = GetVersion<LocalAlbum>();
			if ( !AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID) )
				return ParameterError("albumVersion == null");

			// These are local image IDs from the parameters, used only by the ToPurgatory branch
			// to clear files.
			long[] imageIds = parameters.ImageIDs;
			int? newAlbumVersion = null;
			int? newRecycleAlbumVersion = null;
			ImageAndVersion[] results = null;
			ReturnCode result = ReturnCode.GeneralError;
			for ( int tryCount = 0; tryCount <= 3; tryCount++ ) {
				try {
					// The boolean argument is true exactly when the mode is ToPurgatory.
					result = Service.DeleteSection(SessionCookie, UserID,
						albumVersion.Value, albumId.Value, sectionId.Value, deleteMode == DeleteMode.ToPurgatory,
						out newAlbumVersion, out newRecycleAlbumVersion, out results);
				}
				catch ( Exception ex ) {
					NetworkFailure(ex);
					if ( tryCount == 3 )
						return ServiceError(ex);
					continue;
				}
				break;
			}

			if ( result == ReturnCode.Success ) {
				if ( !AssertParameter(newAlbumVersion.HasValue, "Album version from service is null") )
					return OperationResult.SuccessError;
				UpdateVersion<LocalAlbum>(newAlbumVersion.Value);

				// The recycle bin's new version is stored against the root's RecycleAlbum by its
				// UniqueID, but only when the service returns one.
				if ( newRecycleAlbumVersion.HasValue ) {
					// Update the version of the recycle bin if it was affected
					LocalRoot root = Cache.GetLocalRoot();
					LocalAlbum recycleBin = root.RecycleAlbum;
					Cache.WorkQueue.UpdateVersions<LocalAlbum>(Connection, new long[] { recycleBin.UniqueID }, new int[] { newRecycleAlbumVersion.Value });
				}
				
				// The service returns service image IDs with versions. Each is mapped to a local
				// unique ID through the work queue first, and any that come back null are looked
				// up in the DataCache. For example, if the work queue gives [5, null], only the
				// second ID is looked up.
				if ( deleteMode == DeleteMode.AssumeSuccess ) {
					// Regular delete mode, need to update the image versions in the cache
					if ( !AssertParameter(results != null, "Image versions from service are null") )
						return OperationResult.SuccessError;

					// Get the version of each image
					long[] serviceImageIds = new long[results.Length];
					int[] versions = new int[results.Length];
					for ( int i = 0; i < results.Length; i++ ) {
						serviceImageIds[i] = results[i].image_id;
						versions[i] = results[i].version;
					}
					long?[] imageUniqueIds = Cache.WorkQueue.GetUniqueIDs<LocalImage>(Connection, serviceImageIds);
					// Normal deletion, we don't expect any null outputs here since synchronization completed
					for ( int i = 0; i < imageUniqueIds.Length; i++ ) {
						if ( !imageUniqueIds[i].HasValue )
							imageUniqueIds[i] = Cache.DataCache.GetUniqueID<LocalImage>(Command, serviceImageIds[i]);
					}
					AssertNoNull(imageUniqueIds, "At least one image did not resolve");
					long[] imageUniqueIdsNonNull = ArrayUtils.MakeNonNullable(imageUniqueIds);
					Cache.WorkQueue.UpdateVersions<LocalImage>(Connection, imageUniqueIdsNonNull, versions);
				}
				else if ( deleteMode == DeleteMode.ToPurgatory ) {
					// We need to delete all the local copies of the image
					foreach ( long imageId in imageIds ) {
						Cache.FileCache.DeleteAll(imageId);
					}
				}
			}
			else
				return GeneralError(result);
			return OperationResult.Success;
		}

		/// <summary>
		/// Only the album is revalidated after a failed section removal.
		/// </summary>
		protected override FailureState OnFailure()
		{
			RequestValidate<LocalAlbum>();
			return FailureState.Recoverable;
		}
	}

	/// <summary>
	/// Removes an album.
	/// </summary>
	[OperationOpcode(OperationOpcode.RemoveAlbum)]
	public class RemoveAlbumImpl : OperationImpl
	{
		public RemoveAlbumImpl(Cache cache, Operation operation) : base(cache, operation) { }

		/// <summary>
		/// With AssumeSuccess, a field change on the album is recorded, with fields taken from
		/// albumChanges. With ToPurgatory, the album delete comes first, then one delete per
		/// section, then one per image, so two sections and three images give six changes, with
		/// sections at 1 and 2 and images at 3 to 5. Image IDs are kept only in the parameters.
		/// </summary>
		public static Operation Create(DataCache dataCache, long albumId, DeleteMode deleteMode, ObjectChange[] albumChanges, long[] sectionIds, long[] imageIds)
		{
			OperationChange[] changes = null;
			switch ( deleteMode )
			{
				case DeleteMode.AssumeSuccess:
					changes = new OperationChange[] { OperationChange.Create<LocalAlbum>(albumId, BaseObject.GetChangeFields<LocalAlbum>(albumChanges)) };
					break;

				case DeleteMode.ToPurgatory:
					changes = new OperationChange[1 + sectionIds.Length + imageIds.Length];
					changes[0] = OperationChange.Create<LocalAlbum>(albumId, ChangeType.Delete);
					for ( int i = 0; i < sectionIds.Length; i++ )
					{
						changes[1 + i] = OperationChange.Create<LocalSection>(sectionIds[i], ChangeType.Delete);
					}
					for ( int i = 0; i < imageIds.Length; i++ )
					{
						changes[1 + sectionIds.Length + i] = OperationChange.Create<LocalImage>(imageIds[i], ChangeType.Delete);
					}
					break;
			}

			Operation operation = Operation.Create(dataCache, typeof(RemoveAlbumImpl), OperationPriority.Change,
				changes, new long?(albumId), null, null, null, null);
			RemoveAlbumParameters parameters = new RemoveAlbumParameters();
			parameters.DeleteMode = deleteMode;
			parameters.ImageIDs = imageIds;
			operation.AddParameters(parameters);
			return operation;
		}

		protected override OperationResult ExecuteCore()
		{
			long? albumId = ServiceAlbumID;
			RemoveAlbumParameters parameters = Operation.Parameters as RemoveAlbumParameters;
			DeleteMode deleteMode = parameters.DeleteMode;
			if ( !AssertParameter(albumId.HasValue) )
				return ParameterError("albumId == null");

			int? albumVersion = GetVersion<LocalAlbum>();
			if ( !AssertParameter(albumVersion.HasValue, "Unable to get version for album {0}", Operation.AlbumID) )
				return ParameterError("albumVersion == null");

			int? newAlbumVersion = null;
			ReturnCode result = ReturnCode.GeneralError;
			for ( int tryCount = 0; tryCount <= 3; tryCount++ ) {
				try {
					result = Service.DeleteAlbum(SessionCookie, UserID,
						albumVersion.Value, albumId.Value, deleteMode == DeleteMode.ToPurgatory, out newAlbumVersion);
				}
				catch ( Exception ex ) {
					NetworkFailure(ex);
					if ( tryCount == 3 )
						return ServiceError(ex);
					continue;
				}
				break;
			}

			// Only AssumeSuccess requires and stores a new album version. ToPurgatory ignores it
			// and instead clears the local files of each image.
			if ( result == ReturnCode.Success ) {
				if ( deleteMode == DeleteMode.AssumeSuccess ) {
					if ( !AssertParameter(newAlbumVersion.HasValue, "Album version from service is null") )
						return OperationResult.SuccessError;
					UpdateVersion<LocalAlbum>(newAlbumVersion.Value);
				}
				else if ( deleteMode == DeleteMode.ToPurgatory ) {
					long[] imageIds = parameters.ImageIDs;
					// We need to delete all the local copies of the image
					foreach ( long imageId in imageIds ) {
						Cache.FileCache.DeleteAll(imageId);
					}
				}
			}
			else
				return GeneralError(result);

			return OperationResult.Success;
		}

		/// <summary>
		/// Only the root is revalidated after a failed album removal.
		/// </summary>
		protected override FailureState OnFailure()
		{
			RequestValidate<LocalRoot>();
			return FailureState.Recoverable;
		}
	}
}
