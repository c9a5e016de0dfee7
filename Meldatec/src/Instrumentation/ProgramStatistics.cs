/*
 * Accumulates hit counts and durations per named block within each method, in debug builds only,
 * and prints them sorted to the debug output. RecordHit identifies the method from a stack frame
 * and keys a shared dictionary by that method's handle. Each entry holds a list with one
 * BlockStatistics per block name, searched linearly. PrintStatistics collects all entries under
 * the dictionary lock and each list's lock, sorts them in descending order by the chosen measure,
 * and writes one padded line per block.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;

namespace Meldatec.Instrumentation
{
    public class BlockStatistics
    {
        public readonly MethodBase Method;
        public readonly string BlockName;

        public ulong HitCount;
        public double TotalDuration;
        public double LastDuration;

        /// <summary>
        /// Computed in double arithmetic, so a HitCount of zero gives NaN rather than an exception.
        /// </summary>
        public double AverageDuration { get { return TotalDuration / HitCount; } }

        public BlockStatistics( MethodBase method, string blockName )
        {
            Method = method;
            BlockName = blockName;
        }
    }

    public static class ProgramStatistics
    {
        public const bool IncludeDebugInfo = false;

        /// <summary>
        /// Because of the Conditional attribute, calls are removed, along with the evaluation of
        /// their arguments, unless DEBUG is defined where the call is compiled.
        /// </summary>
        [ Conditional( "DEBUG" ) ]
        public static void RecordHit( StackFrame stackFrame, string blockName, double elapsed )
        {
            var method = stackFrame.GetMethod();

            List<BlockStatistics> block;
            // The dictionary lock covers only finding or creating the method's list; each list has
            // its own lock, so different methods don't contend while searching blocks.
            lock( _stats )
            {
                if( !_stats.TryGetValue( method.MethodHandle.Value, out block ) )
                {
                    block = new List<BlockStatistics>();
                    _stats[ method.MethodHandle.Value ] = block;
                }
            }

            BlockStatistics stat = null;
            lock( block )
            {
                foreach( var s in block )
                {
                    if( s.BlockName == blockName )
                    {
                        stat = s;
                        break;
                    }
                }
                if( stat == null )
                {
                    stat = new BlockStatistics(method, blockName );
                    block.Add( stat );
                }
            }

            stat.TotalDuration += elapsed;
            ++stat.HitCount;
            stat.LastDuration = elapsed;
        }

        [ Conditional( "DEBUG" ) ]
        public static void PrintStatistics( StatisticsSort sort )
        {
            var maxLength = 0;
            var allStats = new List<BlockStatistics>();

            lock( _stats )
            {
                foreach( var statList in _stats.Values )
                {
                    lock( statList )
                    {
                        foreach( var stat in statList )
                        {
                            if( maxLength < stat.BlockName.Length )
                            {
                                maxLength = stat.BlockName.Length;
                            }
                            allStats.Add( stat );
                        }
                    }
                }
            }

            // Each comparison is negated so the largest values come first, and an unknown sort
            // value falls back to hit count. Hot multiplies hits by the average, which equals the
            // total duration; 4 hits averaging 2.5 weigh 10.
            allStats.Sort( delegate( BlockStatistics x, BlockStatistics y )
            {
                switch( sort )
                {
                    case StatisticsSort.TotalDuration:
                        return -x.TotalDuration.CompareTo( y.TotalDuration );
                    case StatisticsSort.AverageDuration:
                        return -x.AverageDuration.CompareTo( y.AverageDuration );
                    case StatisticsSort.Hot:
                        var weightedX = x.HitCount * x.AverageDuration;
                        var weightedY = y.HitCount * y.AverageDuration;
                        return -weightedX.CompareTo( weightedY );
                    default:
                        return -x.HitCount.CompareTo( y.HitCount );
                }
            } );

            // The doubled braces escape literal braces, so a maxLength of 12 produces {0,12}. That
            // right-aligns every block name in a 12-character field.
            var formatString = string.Format( "{{0,{0}}}", maxLength );
            
            Debug.WriteLine( "[MEASURE] Method and Area, Hit Count, Total Duration, Average Duration" );
            foreach( var stat in allStats )
            {
                Debug.WriteLine( "[MEASURE] " + string.Format( formatString, stat.BlockName ) + ", " + stat.HitCount.ToString() + ", " + stat.TotalDuration.ToString() + ", " + stat.AverageDuration.ToString() );
            }
        }

        public enum StatisticsSort
        {
            HitCount,
            TotalDuration,
            AverageDuration,
            Hot,
        }

        /// <summary>
        /// Keyed by the method handle's pointer value, so blocks with the same name in different
        /// methods stay separate.
        /// </summary>
        private static Dictionary<IntPtr, List<BlockStatistics>> _stats = new Dictionary<IntPtr, List<BlockStatistics>>();
    }
}
