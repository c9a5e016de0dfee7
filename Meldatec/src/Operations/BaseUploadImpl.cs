/*
 * Abstract base for upload operations that adds nothing of its own; it only passes the cache and
 * operation on to OperationImpl.
 */
using Contract = System.Diagnostics.Contracts.Contract;

using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    public abstract class BaseUploadImpl : OperationImpl
    {
        public BaseUploadImpl(Cache cache, Operation operation) : base(cache, operation)
        {
        }
    }
}
