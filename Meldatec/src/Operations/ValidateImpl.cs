/*
 * Runs a full cache validation as an exclusive, ephemeral, read-only operation. A session return
 * code becomes a service error, any exception becomes a general error, and every other return code
 * counts as success.
 */
using System;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
  [Ephemeral, Exclusive, OperationOpcode(OperationOpcode.Validate, IsWrite = false)]
  public class ValidateImpl : OperationImpl
  {
    public ValidateImpl(Cache cache, Operation operation) : base(cache, operation)
    {
    }

    protected override OperationResult ExecuteCore()
    {
      try
      {
        ReturnCode result = Cache.Validator.Validate();
        if (result == ReturnCode.Session) return ServiceError(null);
      }
      catch (Exception exception) { return GeneralError(exception); }
      return OperationResult.Success;
    }
  }
}
