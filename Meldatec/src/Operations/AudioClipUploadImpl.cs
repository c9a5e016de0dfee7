/*
 * Uploads a local audio clip's data from the file cache to the media service, resuming from
 * whatever byte position the service reports. Create queues the operation with an initial upload
 * state ID. ExecuteCore asks the service for an upload state, then sends the remaining bytes in
 * chunks; a chunk failure that needs a state refresh restarts from a new server state. On
 * completion it records the new audio version on the root, deletes the cached audio and updates
 * the clip's Converted flag. OnFailure asks for clip validation and kills child operations.
 */
using System;
using System.IO;

using Meldatec.Backend;
using Meldatec.ObjectModel;

using MeldatecUtilities;

namespace Meldatec.Operations {
	[OperationOpcode(OperationOpcode.AudioClipUpload)]
	public class AudioClipUploadImpl : BaseUploadImpl {
		public AudioClipUploadImpl(Cache cache, Operation operation) : base(cache, operation) {
		}

		#region Operation creation
		/// <summary>
		/// Builds the queued operation for one clip, keyed on the clip's UniqueID. The state ID
		/// stored here is only the starting value, because ExecuteCore replaces it with the
		/// upload_state_id the service returns.
		/// </summary>
		public static Operation Create(DataCache dataCache, LocalAudioClip clip, long stateId) {
			Operation operation = Operation.Create(dataCache, typeof(AudioClipUploadImpl), OperationPriority.Control, null, null, null, null, null, clip.UniqueID);

			AudioClipUploadParameters parameters = new AudioClipUploadParameters();
			parameters.StateID = stateId;

			operation.AddParameters(parameters);
			return operation;
		}
		#endregion

		#region Core implementation

		/// <summary>
		/// Walks the upload in two nested loops. The outer loop fetches a fresh upload state from
		/// the service, and the inner loop sends chunks from that state's byte position to the end
		/// of the cached file.
		/// </summary>
		protected override OperationResult ExecuteCore() {
			long                      clipId             = Operation.AudioClipID.Value;
			long?                     serviceClipID      = ServiceAudioClipID;
			AudioClipUploadParameters parameters		 = Operation.Parameters as AudioClipUploadParameters;
			long                      stateId            = parameters.StateID;

			#region Validation
			// The service-side clip ID is required because every service call below identifies the
			// clip by it.
			if (!AssertParameter(serviceClipID != null)) return ParameterError("clipId == null");

			// A clip deleted locally after being queued counts as done, so nothing is uploaded.
			if (Cache.DataCache.GetObject<LocalAudioClip>(Connection, Operation.AudioClipID.Value, 0) == null) {
				Log.Write(string.Format("AudioClipUpload::ExecuteCore: clip {0} ({1}) no longer present, ignoring", clipId, serviceClipID.Value));
				return OperationResult.Success;
			}

			FileBin bin = Cache.FileCache[clipId];
			if (!AssertParameter(bin != null, "Audio clip {0} not found in file cache", clipId)) {
				Log.Write(string.Format("AudioClipUpload::ExecuteCore: clip {0} ({1}) not found in file cache, aborting", clipId, serviceClipID.Value));
				return ParameterError("bin == null");
			}
			#endregion

			DataUploadResult transferResult = null;
			bool refreshState;
			do {
				refreshState = false;

				MediaService.FileUploadState newState   = null;
				MediaService.FileUploadError newError   = MediaService.FileUploadError.FILE_TOO_LARGE;
				MediaService.ReturnCode      serviceCode = MediaService.ReturnCode.UNKNOWN_ERROR;
				// Four attempts in all (tryCount 0 to 3). Any exception is reported to
				// NetworkFailure and retried, and the fourth failure ends the operation with
				// ServiceError. A call that returns without throwing leaves the loop whatever its
				// return code.
				for (int tryCount = 0; tryCount <= 3; tryCount++) {
					try {
						serviceCode = Service.FileUploadCreateNewState(SessionCookie, UserID, MediaService.FileUploadType.AUDIO_FOR_PROFILE, serviceClipID.Value, false, out newState, out newError);
					} catch (Exception e) {
						NetworkFailure(e); 
						if (tryCount == 3) return ServiceError(e);
						else continue;
					}
					break;
				}

				if (serviceCode != MediaService.ReturnCode.OK) {
					Log.Write(string.Format("AudioClipUpload::ExecuteCore: FileUploadCreateNewState result {0}, error {1}", serviceCode, newError));
					switch (newError) {
						// The service already holds this file, so the local copy is dropped and
						// the operation succeeds.
						case MediaService.FileUploadError.FILE_ALREADY_UPLOADED: bin.DeleteAudio(clipId); return OperationResult.Success;
						default                         : return GeneralError(serviceCode);
					}
				}

				Log.Write(string.Format("AudioClipUpload::ExecuteCore: clip ID {0}, state ID {1}; state reports position {2} of {3}", serviceClipID.Value, stateId, newState.bytes_received, newState.filesize));

				// Resumes from the service's byte count. Example: a 1000-byte cached file with
				// bytes_received 400 leaves endingBinSize 600; with a suggested chunk size of 256
				// the chunks are 256, 256 and 88 bytes.
				stateId                              = newState.upload_state_id;
				long bytesTransferred                = newState.bytes_received;
				long startingBinSize                 = bin.GetAudioFileSize(clipId);
				long endingBinSize                   = startingBinSize - bytesTransferred;

				do {
					int chunkSize = Connectivity.SuggestedUploadChunkSize;
					// Clamps the chunk so the last read never goes past the remaining bytes.
					chunkSize     = (int)Math.Min(chunkSize, endingBinSize);

					byte[] data = bin.Read(clipId, bytesTransferred, chunkSize);

					transferResult = Cache.DataTransfer.UploadChunk(SessionCookie, UserID, stateId, bytesTransferred, data);
					if (!transferResult.Successful) {
						if (transferResult.CanRetry) {
							if (transferResult.NeedsStateUpdate) {
								Log.Write(string.Format("AudioClipUpload::ExecuteCore: UploadChunk failure - refreshing state"));
								// Leaves the inner loop with refreshState set, so the outer loop
								// asks for a new state and resumes from the service's reported
								// position.
								refreshState = true;
								break;
							} else {
								Log.Write(string.Format("AudioClipUpload::ExecuteCore: UploadChunk failure - retrying same chunk"));
								// In a do-while, continue jumps to the condition; the counters
								// have not moved, so the same chunk is read and sent again.
								continue;
							}
						} else {
							Log.Write(string.Format("AudioClipUpload::ExecuteCore: UploadChunk failure - dead! code {0}, uploadError {1}", transferResult.Code, transferResult.UploadCode));
							switch (transferResult.Code) {
								case DataTransferCode.NetworkError : return TransientError("Network error in UploadChunk");
								case DataTransferCode.Disconnected : return TransientError("Disconnected in UploadChunk");
								case DataTransferCode.Exception    : return GeneralError   (transferResult.Exception);
								case DataTransferCode.ParameterError: return ParameterError(transferResult.UploadCode.ToString());

								default                     : return GeneralError("Unknown UploadChunk service error");
							}
						}
					}

					// Counters advance by the bytes actually read, which keeps the next offset and
					// the remaining count in step.
					bytesTransferred += data.Length;
					endingBinSize    -= data.Length;
				} while (endingBinSize != 0);
			} while (refreshState);

			Log.Write(string.Format("AudioClipUpload::ExecuteCore: completed data upload"));

			// The inner loop body always runs at least once, so transferResult is set here, and a
			// normal exit means the last chunk succeeded.
			if (transferResult.Successful) {
				
				MediaService.UploadCompleteResult uploadCompleteResult = transferResult.UploadCompleteResult;
				// The data is already on the service at this point, so a missing completion
				// payload is reported as SuccessError rather than a plain failure.
				if (!AssertParameter(uploadCompleteResult != null, "Unable to deserialize UploadCompleteResult from rsp; xml: {0}", transferResult.ResultNode.OuterXml)) return OperationResult.SuccessError;

				LocalRoot root = Cache.GetLocalRoot();
				// The new audio version is written to the root through an UpdateContext and
				// committed on this connection.
				using (UpdateContext context = new UpdateContext(root)) {
					root.AudioVersion = uploadCompleteResult.new_version;
					context.Commit<LocalRoot>(Connection);
				}

				// The cached audio is removed only after the service has confirmed completion.
				bin.DeleteAudio(clipId);

				LocalAudioClip clip = Cache.DataCache.GetObject<LocalAudioClip>(Connection, clipId, 0);
				if (clip != null) {
					using (UpdateContext context = new UpdateContext(clip)) {
						clip.Converted = uploadCompleteResult.audio_clip.converted;
						context.Commit<LocalAudioClip>(Connection);
					}

					// Invalidate is called after the committed change to the Converted flag.
					clip.Invalidate();
				}
			} else {
				return GeneralError("{0} - {1}" + (transferResult.Exception != null ? ": " + transferResult.Exception.ToString() : string.Empty), transferResult.Code, transferResult.UploadCode);
			}

			return OperationResult.Success;
		}

		/// <summary>
		/// Asks for the local clips to be validated against the service and stops any child
		/// operations.
		/// </summary>
		protected override FailureState OnFailure() {
			RequestValidate<LocalAudioClip>();
			return FailureState.KillChildren;
		}
		#endregion

	}
}
