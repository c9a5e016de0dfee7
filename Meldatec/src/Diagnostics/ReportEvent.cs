/*
 * Builds diagnostic reports for client errors and for exceptions. Each report carries one event
 * snapshot, the error or exception-chain details, and the reporting user's session cookie and
 * email address. Every public overload ends in one of the two longest builders. Each builder
 * creates a single EventItem and fills it with a machine, process and performance-counter snapshot
 * through PopulateParameters. It then attaches either one ErrorItem or one ExceptionItem per
 * exception in the inner chain. Most probes sit in their own catch blocks, so a failing probe
 * drops only its own values, and a failure in a builder itself returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using System.Windows;
using System.Windows.Media;

using Meldatec.Credentials;
using Meldatec.MediaService;

namespace Meldatec.Diagnostics
{
    /// <summary>
    /// A report from FromError has Events and Errors set and Exceptions left null, while one from
    /// FromException has Exceptions and Events set and Errors left null.
    /// </summary>
    public class ReportEvent
    {
        public string SessionCookie;
        public string EmailAddress;
        public EventItem[] Events;
        public ExceptionItem[] Exceptions;
        public ErrorItem[] Errors;
        /// <summary>
        /// Only one step reads this flag: the per-module listing at the end of AddProcessInfo,
        /// which lightweight reports skip.
        /// </summary>
        public bool Lightweight;

        /// <summary>
        /// The shorter FromError overloads pass false, so they always build a full report that
        /// includes the module list.
        /// </summary>
        public static ReportEvent FromError( UserCredentials credentials, string areaName, string message )
        {
            return FromError( credentials, areaName, message, false );
        }

        public static ReportEvent FromError( UserCredentials credentials, string areaName, string message, bool lightweight )
        {
            // Null credentials are accepted; the report is then built with no user id, cookie or
            // address, and the event's user fields keep their defaults.
            if( credentials == null )
            {
                return FromError( null, null, null, areaName, message, lightweight );
            }
            return FromError( credentials.UserID, credentials.SessionCookie, credentials.EmailAddress, areaName, message, lightweight );
        }

        public static ReportEvent FromError( long? userId, string sessionCookie, string emailAddress, string areaName, string message )
        {
            return FromError( userId, sessionCookie, emailAddress, areaName, message, false );
        }

        /// <summary>
        /// Builds a report with exactly one event and one error; the message is stored cleaned in
        /// the event's log_msg but unchanged in the error's description.
        /// </summary>
        public static ReportEvent FromError( long? userId, string sessionCookie, string emailAddress, string areaName, string message, bool lightweight )
        {
            // Any exception that escapes the steps below is swallowed and null is returned, so
            // callers must handle a null report.
            try
            {
                var result = new ReportEvent();
                result.Lightweight = lightweight;
                result.SessionCookie = sessionCookie;
                result.EmailAddress = emailAddress;

                var evt = new EventItem();
                // With a user id, calling_uid and target_uid are both set to it; without one, both
                // keep the EventItem defaults.
                if( userId.HasValue )
                {
                    evt.calling_uid = userId.Value;
                    evt.target_uid = userId.Value;
                }
                evt.session_cookie = sessionCookie;
                evt.event_time = DateTime.UtcNow;
                evt.event_type = EventType.ClientError;
                evt.log_msg = CleanString( message );
                // PopulateParameters assigns item.parameters only after collecting everything, so
                // if it throws, the event still goes into the report with its parameters unset.
                try
                {
                    PopulateParameters( evt, lightweight );
                }
                catch { }
                result.Events = new EventItem[] { evt };

                var err = new ErrorItem();
                err.error_type = ErrorType.GeneralError;
                err.src_function = areaName;
                err.description = message;
                result.Errors = new ErrorItem[] { err };

                return result;
            }
            catch { return null; }
        }

        public static ReportEvent FromException( UserCredentials credentials, string areaName, Exception ex, bool caught )
        {
            if( credentials == null )
            {
                return FromException( null, null, null, areaName, ex, caught );
            }
            return FromException( credentials.UserID, credentials.SessionCookie, credentials.EmailAddress, areaName, ex, caught );
        }

        /// <summary>
        /// The caught flag also serves as the lightweight flag: caught exceptions give lightweight
        /// reports without the module list, and uncaught ones get the full snapshot.
        /// </summary>
        public static ReportEvent FromException( long? userId, string sessionCookie, string emailAddress, string areaName, Exception ex, bool caught )
        {
            return FromException( userId, sessionCookie, emailAddress, areaName, ex, caught, caught );
        }

        /// <summary>
        /// A null ex throws at ex.Message, and the outer catch then turns that into a null result.
        /// </summary>
        public static ReportEvent FromException( long? userId, string sessionCookie, string emailAddress, string areaName, Exception ex, bool caught, bool lightweight )
        {
            try
            {
                var result = new ReportEvent();
                result.Lightweight = lightweight;
                result.SessionCookie = sessionCookie;
                result.EmailAddress = emailAddress;

                var evt = new EventItem();
                if( userId.HasValue )
                {
                    evt.calling_uid = userId.Value;
                    evt.target_uid = userId.Value;
                }
                evt.session_cookie = sessionCookie;
                evt.event_time = DateTime.UtcNow;
                evt.event_type = caught ? EventType.CaughtException : EventType.UncaughtException;
                evt.log_msg = CleanString( ex.Message );
                try
                {
                    PopulateParameters( evt, lightweight );
                }
                catch { }

                // Gathers the inner-exception chain outermost first; a chain of three exceptions
                // gives three ExceptionItems in that order.
                var exceptions = new List<ExceptionItem>();
                GatherExceptions( areaName, ex, exceptions, 0 );
                result.Exceptions = exceptions.ToArray();

                // Events gets one slot per gathered exception, and every slot holds the same
                // EventItem instance. For three exceptions, Events[0], [1] and [2] all reference
                // evt, so changing one changes all. If nothing was gathered, both arrays are
                // empty.
                result.Events = new EventItem[ result.Exceptions.Length ];
                for( int i = 0; i < result.Exceptions.Length; ++i ) result.Events[ i ] = evt;

                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends one ExceptionItem per exception by recursing into InnerException. Depth starts
        /// at 0 and recursion stops at 20, so one chain yields at most 20 items.
        /// </summary>
        private static void GatherExceptions( string areaName, Exception ex, List<ExceptionItem> items, int depth )
        {
            if( depth >= 20 ) return;

            // A failure while building an item ends the walk: that item and everything deeper are
            // skipped, while items already added stay in the list.
            try
            {
                var item = new ExceptionItem();
                item.stack_trace = CleanString( ex.StackTrace );
                // TargetSite or ReflectedType can be null, for instance for an exception object
                // that was created but never thrown. Either case leaves source unset instead of
                // losing the whole item.
                try
                {
                    item.source = CleanString( ex.TargetSite.ReflectedType.FullName );
                }
                catch { }
                item.function_name = areaName;
                item.exception_class = ex.GetType().ToString();
                items.Add( item );

                if( ex.InnerException != null )
                {
                    GatherExceptions( areaName, ex.InnerException, items, depth + 1 );
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the snapshot in a fixed order and assigns it in one step at the end. The order is
        /// basic environment, Win32 last error, WPF system parameters, performance counters,
        /// machine info, then process info.
        /// </summary>
        private static void PopulateParameters( EventItem item, bool lightweight )
        {
            var parameters = new List<EventParameter>();
            // These first entries have no guard of their own; an exception here leaves this
            // method, and the caller's catch then leaves the event without parameters.
            parameters.Add( new EventParameter( "Meldatec.Version", Reporter.CurrentVersionString ) );
            // Invariant formatting keeps the timestamp text independent of the user's culture
            // settings.
            parameters.Add( new EventParameter( "Machine.Time", DateTime.UtcNow.ToString( DateTimeFormatInfo.InvariantInfo ) ) );
            // Shows the culture code followed by its English and native names in parentheses, for
            // example en-US (English (United States) / English (United States)).
            parameters.Add( new EventParameter( "Machine.Culture", "{0} ({1} / {2})", CultureInfo.CurrentCulture.Name, CultureInfo.CurrentCulture.EnglishName, CultureInfo.CurrentCulture.NativeName ) );
            parameters.Add( new EventParameter( "Machine.UICulture", "{0} ({1} / {2})", CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentUICulture.EnglishName, CultureInfo.CurrentUICulture.NativeName ) );
            parameters.Add( new EventParameter( "Environment.ProcessorCount", Environment.ProcessorCount ) );
            parameters.Add( new EventParameter( "Environment.MachineName", Environment.MachineName ) );
            parameters.Add( new EventParameter( "Environment.UserName", Environment.UserName ) );
            parameters.Add( new EventParameter( "Environment.OSVersion", Environment.OSVersion.ToString() ) );
            parameters.Add( new EventParameter( "Environment.CLRVersion", Environment.Version.ToString() ) );
            parameters.Add( new EventParameter( "Environment.WorkingSet", Environment.WorkingSet ) );
            parameters.Add( new EventParameter( "Environment.CommandLine", Environment.CommandLine ) );
            parameters.Add( new EventParameter( "Environment.HasShutdownStarted", Environment.HasShutdownStarted ) );

            try
            {
                // Reads the last Win32 error code recorded for this thread by a platform invoke
                // call, which is not necessarily related to the error being reported.
                parameters.Add( new EventParameter( "Environment.Win32.LastError", Marshal.GetLastWin32Error().ToString() ) );
            }
            catch { }

            // The WPF values are read as one group, so the first failing property skips the rest
            // of the group, including the rendering tier.
            try
            {
                parameters.Add( new EventParameter( "Environment.WPF.IsMediaCenter", SystemParameters.IsMediaCenter ) );
                parameters.Add( new EventParameter( "Environment.WPF.IsPenWindows", SystemParameters.IsPenWindows ) );
                parameters.Add( new EventParameter( "Environment.WPF.IsTabletPC", SystemParameters.IsTabletPC ) );
                parameters.Add( new EventParameter( "Environment.WPF.IsRemotelyControlled", SystemParameters.IsRemotelyControlled ) );
                parameters.Add( new EventParameter( "Environment.WPF.IsRemoteSession", SystemParameters.IsRemoteSession ) );
                parameters.Add( new EventParameter( "Environment.WPF.PowerLineStatus", SystemParameters.PowerLineStatus ) );
                parameters.Add( new EventParameter( "Environment.WPF.PrimaryScreen", "{0}x{1}", SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight ) );
                parameters.Add( new EventParameter( "Environment.WPF.WorkArea", SystemParameters.WorkArea.ToString() ) );
                parameters.Add( new EventParameter( "Environment.WPF.IsSlowMachine", SystemParameters.IsSlowMachine ) );
                // RenderCapability.Tier keeps the rendering tier in its high-order word, so it is
                // written as eight hex digits; tier 2 appears as 00020000.
                parameters.Add( new EventParameter( "Environment.WPF.Tier", 
                    "{0:X8}", RenderCapability.Tier ) );
            }
            catch { }

            AddPerformanceCounters( parameters );
            AddMachineInfo( parameters );
            AddProcessInfo( parameters, lightweight );

            item.parameters = parameters.ToArray();
        }

        private static void AddProcessInfo( List<EventParameter> parameters, bool lightweight )
        {
            var process = Process.GetCurrentProcess();
            if( process != null )
            {
                // Each group of process values has its own catch, so a throwing property drops
                // only the rest of its own group and the later groups are still collected.
                try
                {
                    parameters.Add( new EventParameter( "Process.Info.BasePriority", process.BasePriority ) );
                    parameters.Add( new EventParameter( "Process.Info.PriorityClass", process.PriorityClass ) );
                    parameters.Add( new EventParameter( "Process.Info.ProcessorAffinity", process.ProcessorAffinity.ToString() ) );
                    parameters.Add( new EventParameter( "Process.Info.HandleCount", process.HandleCount ) );
                    parameters.Add( new EventParameter( "Process.Info.ThreadCount", process.Threads.Count ) );
                }
                catch { }

                try
                {
                    // Start time is converted to UTC and tagged GMT, and Uptime is a TimeSpan
                    // measured against UtcNow, so both values use the same clock base.
                    parameters.Add( new EventParameter( "Process.Time.StartTime", process.StartTime.ToUniversalTime().ToString( CultureInfo.InvariantCulture ) + " GMT" ) );
                    parameters.Add( new EventParameter( "Process.Time.Uptime", DateTime.UtcNow - process.StartTime.ToUniversalTime() ) );
                    parameters.Add( new EventParameter( "Process.Time.TotalProcessorTime", process.TotalProcessorTime ) );
                    parameters.Add( new EventParameter( "Process.Time.UserProcessorTime", process.UserProcessorTime ) );
                }
                catch { }

                try
                {
                    parameters.Add( new EventParameter( "Process.Memory.MaxWorkingSet", process.MaxWorkingSet.ToString() ) );
                    parameters.Add( new EventParameter( "Process.Memory.MinWorkingSet", process.MinWorkingSet.ToString() ) );
                    parameters.Add( new EventParameter( "Process.Memory.NonpagedSystemMemorySize", process.NonpagedSystemMemorySize64 ) );
                    parameters.Add( new EventParameter( "Process.Memory.PagedMemorySize", process.PagedMemorySize64 ) );
                    parameters.Add( new EventParameter( "Process.Memory.PeakPagedMemorySize", process.PeakPagedMemorySize64 ) );
                    parameters.Add( new EventParameter( "Process.Memory.PrivateMemorySize", process.PrivateMemorySize64 ) );
                    parameters.Add( new EventParameter( "Process.Memory.WorkingSet", process.WorkingSet64 ) );
                    parameters.Add( new EventParameter( "Process.Memory.PeakWorkingSet", process.PeakWorkingSet64 ) );
                    parameters.Add( new EventParameter( "Process.Memory.VirtualMemorySize", process.VirtualMemorySize64 ) );
                    parameters.Add( new EventParameter( "Process.Memory.PeakVirtualMemorySize", process.PeakVirtualMemorySize64 ) );
                }
                catch { }

                try
                {
                    parameters.Add( new EventParameter( "Process.StartInfo.Arguments", process.StartInfo.Arguments ) );
                    parameters.Add( new EventParameter( "Process.StartInfo.FileName", process.StartInfo.FileName ) );
                    parameters.Add( new EventParameter( "Process.StartInfo.WorkingDirectory", process.StartInfo.WorkingDirectory ) );
                }
                catch { }

                if( !lightweight )
                {
                    try
                    {
                        // The index advances inside string.Format, before the inner try, so a
                        // module whose details fail still uses up its number. Names are Module,
                        // the index, a dot, then the module file name.
                        var moduleIndex = 0;
                        foreach( ProcessModule module in process.Modules )
                        {
                            var parameterName = string.Format( "Module{0}.{1}", moduleIndex++, module.ModuleName );
                            try
                            {
                                // Combines the module's FileVersionInfo text with its memory size
                                // through the format-string EventParameter constructor; one
                                // failing module is skipped without stopping the loop.
                                parameters.Add( new EventParameter( parameterName, "{0}ModuleMemorySize: {1}", module.FileVersionInfo.ToString(), module.ModuleMemorySize ) );
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        private static void AddMachineInfo( List<EventParameter> parameters )
        {
        }

        /// <summary>
        /// Adds one parameter per counter, fourteen in all, because GetPerformanceCounterParameter
        /// catches counter failures and substitutes placeholder text.
        /// </summary>
        private static void AddPerformanceCounters( List<EventParameter> parameters )
        {
            // CLR memory counters are looked up under an instance named after the AppDomain's
            // friendly name without its extension; a domain named App.exe uses the instance App.
            var instanceName = Path.GetFileNameWithoutExtension( AppDomain.CurrentDomain.FriendlyName );
            
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRMemory.TotalCommittedBytes", ".NET CLR Memory", "# Total committed Bytes", instanceName ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRMemory.TotalReservedBytes", ".NET CLR Memory", "# Total reserved Bytes", instanceName ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRMemory.Gen0HeapSize", ".NET CLR Memory", "Gen 0 heap size", instanceName ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRMemory.Gen1HeapSize", ".NET CLR Memory", "Gen 1 heap size", instanceName ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRMemory.Gen2HeapSize", ".NET CLR Memory", "Gen 2 heap size", instanceName ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRMemory.BytesInAllHeaps", ".NET CLR Memory", "# Bytes in all heaps", instanceName ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRMemory.LargeObjectHeapSize", ".NET CLR Memory", "Large Object Heap size", instanceName ) );
            // The networking counters read the _global_ instance, while the Memory category below
            // is single-instance and therefore takes a null instance name.
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRNetworking.BytesReceived", ".NET CLR Networking", "Bytes Received", "_global_" ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.CLRNetworking.BytesSent", ".NET CLR Networking", "Bytes Sent", "_global_" ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.Memory.PercentCommittedBytesInUse", "Memory", "% Committed Bytes In Use", null ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.Memory.AvailableBytes", "Memory", "Available Bytes", null ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.Memory.CacheBytes", "Memory", "Cache Bytes", null ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.Memory.CommitLimit", "Memory", "Commit Limit", null ) );
            parameters.Add( GetPerformanceCounterParameter( "PerformanceCounter.Memory.CommittedBytes", "Memory", "Committed Bytes", null ) );
        }

        /// <summary>
        /// Opens the counter read-only, takes one sample and reports its raw value rather than a
        /// computed one. For counters that need a base value or two samples, the raw number differs
        /// from what a monitoring tool displays.
        /// </summary>
        private static EventParameter GetPerformanceCounterParameter( string parameterName, string categoryName, string counterName, string instanceName )
        {
            string value;
            try
            {
                var counter = new PerformanceCounter( categoryName, counterName, instanceName, true );
                value = counter.NextSample().RawValue.ToString();
            }
            catch
            {
                // Any failure, such as a missing category, counter or instance, yields this text,
                // so the parameter is still present under its name.
                value = "(unavailable)";
            }
            return new EventParameter( parameterName, value );
        }

        /// <summary>
        /// Replaces every form-feed and U+0001 character with a space and keeps the length
        /// unchanged, so "a\fb" becomes "a b"; null input returns null.
        /// </summary>
        private static string CleanString( string input )
        {
            if( input == null ) return null;
            return _cleanerRegex.Replace( input, " " );
        }

        /// <summary>
        /// Applies the same single-character replacement in place to each parameter's name and
        /// value, leaving the array itself unchanged; a null array is ignored.
        /// </summary>
        private static void CleanParameters( EventParameter[] parameters )
        {
            if( parameters == null ) return;
            foreach( var param in parameters )
            {
                param.parameter = _cleanerRegex.Replace( param.parameter, " " );
                param.value = _cleanerRegex.Replace( param.value, " " );
            }
        }

        /// <summary>
        /// Compiled once and shared by all callers; the character class matches one form-feed or
        /// one U+0001 character at a time.
        /// </summary>
        private static Regex _cleanerRegex = new Regex( @"[\f\u0001]", RegexOptions.Compiled );
    }
}
