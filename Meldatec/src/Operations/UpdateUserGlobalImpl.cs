/*
 * Sends selected fields of the user's global settings to the service and records the resulting
 * version. Create declares a change for those fields and stores the template and field names.
 * ExecuteCore converts the template to the service type, stamps it with the locally known version,
 * makes the call with retries and stores the new version. When an update of only vanity_url is
 * rejected, a message is saved, and ShowCustomFailureDialog shows it in place of the default
 * failure handling. On failure the local root is marked for validation.
 */
using System;
using System.Windows;

using MeldatecUtilities;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;
using Meldatec.UI;

namespace Meldatec.Operations
{
	[OperationOpcodeAttribute(OperationOpcode.UpdateUser)]
	public class UpdateUserGlobalImpl : OperationImpl
	{
		public UpdateUserGlobalImpl(Cache cache, Operation operation)
			: base(cache, operation)
		{
		}

		public static Operation Create(DataCache dataCache, ServiceUserGlobal template, string[] fields)
		{
			// The change covers only the named fields.
			var changes = new OperationChange[] { OperationChange.Create<ServiceUserGlobal>(fields) };

			Operation op = Operation.Create(dataCache, typeof(UpdateUserGlobalImpl), OperationPriority.Normal, changes);
			UpdateUserGlobalParameters p = new UpdateUserGlobalParameters();
			p.Template = template;
			p.Fields = fields;

			op.AddParameters(p);
			return op;
		}

        protected override OperationResult ExecuteCore()
        {
			var p = Operation.Parameters as UpdateUserGlobalParameters;
			ServiceUserGlobal template = p.Template;
			string[] fields = p.Fields;
			if (!AssertParameter(template != null))
				return ParameterError("template == null");
			if (!AssertParameter(fields != null))
				return ParameterError("field == null");

			int? version = Cache.WorkQueue.GetVersion<ServiceUserGlobal>(Connection);
			if (!AssertParameter(version.HasValue))
				return ParameterError("version == null");

			var serviceInfo = template.ConvertTo(Cache.DataCache);
			if (!AssertParameter(serviceInfo != null, "Could not convert userglobal to service type"))
				return ParameterError("serviceInfo == null");

			// Whatever version the template held is replaced with the version the work queue
			// holds.
			serviceInfo.version = version.Value;


			int? newUserVersion = null;
			ReturnCode rv = ReturnCode.PC_GENERAL;
			// Up to four calls are made. An exception is retried, and a fourth exception becomes a
			// ServiceError. A returned code of any kind ends the loop.
			for (int retry = 0; retry <= 3; retry++)
			{
				try
				{
					rv = Service.UpdateRegisteredUserInfo(SessionCookie, serviceInfo.uid, serviceInfo, fields, out newUserVersion);
				}
				catch (System.Exception ex)
				{
					NetworkFailure(ex);

					if (retry == 3)
						return ServiceError(ex);
					else
						continue;
				}

				break;
			}

			if (rv == ReturnCode.PC_OK)
			{
				// The update already succeeded on the service, so a missing version gives
				// SuccessError and not a failure.
				if (!AssertParameter(newUserVersion.HasValue))
					return SuccessError("newUserVersion == null");

				Cache.WorkQueue.UpdateVersion<ServiceUserGlobal>(Connection, newUserVersion.Value);
			}
			else
			{
				// The custom message is set only when vanity_url is the sole field and the code is
				// one of the three vanity codes; every other failure keeps default handling.
				if (fields.Length == 1 && fields[0] == "vanity_url")
				{
					switch (rv)
					{
						case ReturnCode.PC_VANITY_URL_TOO_SHORT:
							_isVanityUpdate = true;
							_errorMessage = "The custom name you tried to set is too short.";
							break;
						case ReturnCode.PC_VANITY_URL_TOO_LONG:
							_isVanityUpdate = true;
							_errorMessage = "The custom name you tried to set is too long.";
							break;
						case ReturnCode.PC_VANITY_URL_RESERVED:
							_isVanityUpdate = true;
							_errorMessage = "The custom name you tried to set is already in use.";
							break;
					}
				}

				return GeneralError(rv);
			}

			return OperationResult.Success;
		}

		protected override FailureState OnFailure()
		{
			// After a failure the local root is marked for validation.
			RequestValidate<LocalRoot>();

			return FailureState.Recoverable;
		}

		#region Custom Failure Message

		/// <summary>
		/// Set by ExecuteCore on a rejected vanity update and read by ShowCustomFailureDialog.
		/// </summary>
		bool _isVanityUpdate;
		string _errorMessage;

		/// <summary>
		/// Returns true after showing its own dialog, or false so the caller's default failure
		/// handling applies.
		/// </summary>
		public override bool ShowCustomFailureDialog(Window ownerWindow)
		{
			if (!_isVanityUpdate)
				return false;

			TaskDialog.Show(ownerWindow, "Custom Name Not Set", _errorMessage, "Meldatec", 
				TaskDialogButtons.OK, TaskDialogIcon.Error);

			return true;
		}

		#endregion
	}
}
