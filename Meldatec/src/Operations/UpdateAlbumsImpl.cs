/*
 * Queues and runs a high-priority batch update that copies the listed fields of one album template
 * onto many albums on the media service. Create makes one change per album and stores the template
 * and fields as parameters. ExecuteCore reads them back, checks that every album has a service id
 * and a local version, and converts the template. It then calls the service with retries and
 * writes the returned versions into the work queue. On failure it asks for root and album
 * validation and reports the failure as recoverable.
 */
using System;
using System.IO;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using MeldatecUtilities;
using Path = System.IO.Path;
using Seltazo;

namespace Meldatec.Operations
{
  [OperationOpcode(OperationOpcode.UpdateAlbums)]
  public class UpdateAlbumsImpl : OperationImpl
  {
    public UpdateAlbumsImpl(Cache cache, Operation operation) : base(cache, operation)
    {
    }

    /// <summary>
    /// Each album id gets its own change entry naming the same fields, while the template is stored
    /// only once as a parameter, so every album receives identical values.
    /// </summary>
    public static Operation Create(DataCache dataCache, long[] albumIds, LocalAlbum/*!*/ template, string[] fields)
    {
      OperationChange[] changes = new OperationChange[albumIds.Length];
      for (int i = 0; i < albumIds.Length; i++)
        changes[i] = OperationChange.Create<LocalAlbum>(albumIds[i], fields);

      Operation operation = Operation.Create(dataCache, typeof(UpdateAlbumsImpl), OperationPriority.High, changes, albumIds, null, null, null, null);
      UpdateAlbumsParameters parameters = new UpdateAlbumsParameters { Template = template, Fields = fields };
      operation.AddParameters(parameters);
      return operation;
    }
    
    protected override OperationResult ExecuteCore()
    {
      long[] albumIds = Operation.AlbumIDs;
      UpdateAlbumsParameters parameters = Operation.Parameters as UpdateAlbumsParameters;
      LocalAlbum template = parameters.Template;
      string[] fields = parameters.Fields;

      // Validate parameters
      if (!AssertParameter(albumIds != null))  return ParameterError("albumIds == null");
      if (!AssertParameter(template != null))  return ParameterError("template == null");
      if (!AssertParameter(fields != null))    return ParameterError("fields == null");

      // Resolve to service ids
      long?[] resolvedIds = ServiceAlbumIDs;
      if (!AssertParameter(resolvedIds.Length == albumIds.Length)) return ParameterError("resolvedIds.Length != albumIds.Length");
      if (!AssertNoNull(resolvedIds, "At least one album ID did not resolve")) return ParameterError("some null resolvedIds");

      // Get versions
      long[] serviceAlbumIds = ArrayUtils.MakeNonNullable(resolvedIds);
      // Versions are looked up by local id, in the same order as the service ids, so index i of
      // every array refers to the same album.
      int?[] albumVersions = Cache.WorkQueue.GetVersions<LocalAlbum>(Connection, albumIds);
      if (!AssertNoNull(albumVersions, "At least one album version did not resolve")) return ParameterError("some null albumVersions");
      int[] serviceAlbumVersions = ArrayUtils.MakeNonNullable(albumVersions);

      // Convert the album
      Album serviceAlbum = template.ConvertTo(Cache.DataCache);
      if (!AssertParameter(serviceAlbum != null, "Could not convert album to service type")) return ParameterError("serviceAlbum == null");

      // Call into the service
      int[] newAlbumVersions = null;
      ReturnCode result = ReturnCode.General;
      // There are up to four attempts. A thrown exception is reported as a network failure and
      // retried, and only the fourth one returns a service error. Any return code, whether success
      // or failure, ends the loop.
      for (int attempt = 0; attempt <= 3; attempt++)
      {
        try { result = Service.UpdateAlbums(SessionCookie, UserID, serviceAlbumIds, serviceAlbumVersions, serviceAlbum, fields, out newAlbumVersions); }
        catch (Exception exception) { NetworkFailure(exception); if (attempt == 3) return ServiceError(exception); continue; }
        break;
      }
      if (result == ReturnCode.Success)
      {
        if (!AssertParameter(newAlbumVersions != null, "Updated album version is null")) return SuccessError("newAlbumVersions == null");
        if (!AssertParameter(newAlbumVersions.Length == albumIds.Length, "Album version length mismatch")) return SuccessError("newAlbumVersions.Length != albumIds.Length");
        // Versions are stored by position, so the service must return exactly one version per
        // album in request order, which the two checks above enforce.
        Cache.WorkQueue.UpdateVersions<LocalAlbum>(Connection, albumIds, newAlbumVersions);
      }
      else
        return GeneralError(result);

      return OperationResult.Success;
    }

    protected override OperationImpl.FailureState OnFailure()
    {
      RequestValidate<LocalRoot>();
      RequestValidate<LocalAlbum>();
      // Returning recoverable together with the queued validations lets local album state be
      // rechecked against the service.
      return FailureState.Recoverable;
    }
  }
}
