/*
 * Pushes selected website info fields to the media service. Create records a
 * ServiceUserWebsiteInfo change naming those fields and stores the template and field list as
 * serialized parameters. ExecuteCore takes the current version from the work queue, converts the
 * template to the service type and sets that version on it. It then calls
 * UpdateRegisteredUserWebsiteInfo with up to four attempts and saves the returned version.
 * OnFailure requests root revalidation.
 */
using System;
using System.IO;

using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    /// <summary>
    /// Serialized with the operation: Template holds the values, and Fields names which of them are
    /// sent.
    /// </summary>
    [Serializable]
    public class UpdateWebsiteInfoParameters : OperationParameters
    {
        public ServiceUserWebsiteInfo Template;
        public string[] Fields;
    }

    [OperationOpcode(OperationOpcode.UpdateWebsiteInfo)]
    public class UpdateWebsiteInfoImpl : OperationImpl
    {
        public UpdateWebsiteInfoImpl(Cache cache, Operation operation) : base(cache, operation) { }

        public static Operation Create(DataCache dataCache, ServiceUserWebsiteInfo template, string[] fields)
        {
            // The change names the same fields that are later sent to the service.
            OperationChange[] changes = new OperationChange[] {
                OperationChange.Create<ServiceUserWebsiteInfo>(fields)
            };
            Operation operation = Operation.Create(dataCache, typeof(UpdateWebsiteInfoImpl), OperationPriority.VeryHigh, changes);
            UpdateWebsiteInfoParameters parameters = new UpdateWebsiteInfoParameters();
            parameters.Template = template;
            parameters.Fields = fields;
            operation.AddParameters(parameters);
            return operation;
        }

        protected override OperationResult ExecuteCore()
        {
            UpdateWebsiteInfoParameters parameters = Operation.Parameters as UpdateWebsiteInfoParameters;
            // map operation parameters to local service parameters
            ServiceUserWebsiteInfo template = parameters.Template;
            string[] fields = parameters.Fields;
            
            // assert operation parameters  
            if (!AssertParameter(template != null))
                return ParameterError("template == null");
            
            if (!AssertParameter(fields != null))
                return ParameterError("field == null");
            
            // get service parameters
            int? version = Cache.WorkQueue.GetVersion<ServiceUserWebsiteInfo>(Connection);
            // Without a stored version, the service is not called.
            if (!AssertParameter(version.HasValue))
                return ParameterError("version == null");
            
            RegisteredUserWebsiteInfo serviceInfo = template.ConvertTo(Cache.DataCache);
            if (!AssertParameter(serviceInfo != null, "Could not convert websiteinfo to service type"))
                return ParameterError("serviceInfo == null");
            // Set after conversion, so the work queue version is the one sent.
            serviceInfo.version = version.Value;

            // call service
            int? newWebsiteInfoVersion = null;
            ReturnCode retval = ReturnCode.GENERIC;
            // Only exceptions are retried, four attempts in all, and any returned code, success or
            // not, ends the loop.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    retval = Service.UpdateRegisteredUserWebsiteInfo(SessionCookie, UserID, serviceInfo, fields, out newWebsiteInfoVersion);
                }
                catch (Exception e)
                {
                    NetworkFailure(e);
                    if (i == 3)
                    {
                        return ServiceError(e);
                    }
                    continue;
                }
                break;
            }

            // map service return values to operation result // update object model
            if (retval == ReturnCode.SUCCESS)
            {
                // The service has already applied the update, so a missing version gives
                // SuccessError; otherwise the returned version replaces the stored one.
                if (!AssertParameter(newWebsiteInfoVersion.HasValue))
                    return SuccessError("newWebsiteInfoVersion == null");
                Cache.WorkQueue.UpdateVersion<ServiceUserWebsiteInfo>(Connection, newWebsiteInfoVersion.Value);
            }
            else
            {
                return GeneralError(retval);
            }
            
            return OperationResult.Success;            
        }

        /// <summary>
        /// Returns Recoverable after asking for the root to be revalidated.
        /// </summary>
        protected override FailureState OnFailure()
        {
            // put account back in valid state
            RequestValidate<LocalRoot>();
            return FailureState.Recoverable;
        }
    }
}
