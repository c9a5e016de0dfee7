using Meldatec.ObjectModel;

namespace Meldatec.Operations
{
    /// <summary>
    /// Result of an operation's execution, which decides what the work queue does with it.
    /// </summary>
    public enum OperationResult
    {
        Success,
        SuccessError,
        GeneralFailure,
        NetworkFailure,
        ParameterError,
        ServiceFailure,
        TransientFailure,
    }

    /// <summary>
    /// Tells whether a queued operation matches the arguments given beside it.
    /// </summary>
    public delegate bool OperationComparer(Operation operation, object[] arguments);
}
