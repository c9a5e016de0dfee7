/*
 * Pushes selected account info fields to the media service. Create records a change on
 * ServiceUserAccountInfo for the named fields and stores the template and field list as
 * parameters. ExecuteCore reads the current version from the work queue, converts the template to
 * the service type and stamps that version on it. It then calls UpdateRegisteredUserAccountInfo
 * with up to four attempts and saves the version the service returns.
 */
using System;
using System.IO;

using MeldatecUtilities;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.Backend;

namespace Meldatec.Operations
{
    [OperationOpcode(OperationOpcode.UpdateAccountInfo)]
    public class UpdateAccountInfoImpl : OperationImpl
    {
        public UpdateAccountInfoImpl(Cache cache, Operation operation) : base(cache, operation) { }

        public static Operation Create(DataCache dataCache, ServiceUserAccountInfo template, string[] fields)
        {
            // The change names the same fields that are later sent to the service.
            OperationChange[] changes = new OperationChange[] {
                OperationChange.Create<ServiceUserAccountInfo>(fields)
            };
            Operation operation = Operation.Create(dataCache, typeof(UpdateAccountInfoImpl), OperationPriority.VeryHigh, changes);
            UpdateAccountInfoParameters parameters = new UpdateAccountInfoParameters();
            parameters.Template = template;
            parameters.Fields = fields;
            operation.AddParameters(parameters);
            return operation;
        }

        protected override OperationResult ExecuteCore()
        {
            UpdateAccountInfoParameters parameters = Operation.Parameters as UpdateAccountInfoParameters;
            // map operation parameters to local service parameters
            ServiceUserAccountInfo template = parameters.Template;
            string[] fields = parameters.Fields;

            // assert operation parameters
            if (!AssertParameter(template != null))
                return ParameterError("template == null");  

            if (!AssertParameter(fields != null))
                return ParameterError("fields == null");
           
            // get service parameters
            int? version = Cache.WorkQueue.GetVersion<ServiceUserAccountInfo>(Connection);
            // The version read from the work queue is sent with the update; without one, the
            // service is not called.
            if (!AssertParameter(version.HasValue))
                return ParameterError("version == null");

            RegisteredUserAccountInfo serviceInfo = template.ConvertTo(Cache.DataCache);
            if (!AssertParameter(serviceInfo != null, "Could not convert accountinfo to service type"))
                return ParameterError("serviceInfo == null");
            // The version is set after conversion, so it replaces whatever the converted object
            // carried.
            serviceInfo.version = version.Value;

            // call service
            int? newAccountInfoVersion = null;
            ReturnCode retval = ReturnCode.GENERIC;
            // Exceptions are retried, up to four attempts in all, and any returned code ends the
            // loop.
            for (int i = 0; i <= 3; i++)
            {
                try
                {
                    retval = Service.UpdateRegisteredUserAccountInfo(SessionCookie, UserID, serviceInfo, fields, out newAccountInfoVersion);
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
                // The update has already succeeded on the service, so a missing version gives
                // SuccessError rather than a parameter error.
                if (!AssertParameter(newAccountInfoVersion.HasValue, "Updated account info version is null"))
                    return SuccessError("newAccountInfoVersion == null");
                Cache.WorkQueue.UpdateVersion<ServiceUserAccountInfo>(Connection, newAccountInfoVersion.Value);
            }
            else
            {
                return GeneralError(retval);
            }

            return OperationResult.Success;            
        }

        /// <summary>
        /// Requests root revalidation and marks the failure Recoverable.
        /// </summary>
        protected override FailureState OnFailure()
        {
            // put account back in valid state
            RequestValidate<LocalRoot>();
            return FailureState.Recoverable;
        }
    }
}
