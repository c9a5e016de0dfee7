using System.Diagnostics;

namespace Meldatec
{
    /// <summary>
    /// Debug checks and output for the program's code, in debug builds only, as with
    /// System.Diagnostics.Debug (which this name hides inside the Meldatec namespaces).
    /// </summary>
    public static class Debug
    {
        [Conditional("DEBUG")]
        public static void Assert(bool condition)
        {
            System.Diagnostics.Debug.Assert(condition);
        }

        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message)
        {
            System.Diagnostics.Debug.Assert(condition, message);
        }

        [Conditional("DEBUG")]
        public static void Fail()
        {
            System.Diagnostics.Debug.Fail(string.Empty);
        }

        [Conditional("DEBUG")]
        public static void Fail(string message)
        {
            System.Diagnostics.Debug.Fail(message);
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
        }
    }
}
