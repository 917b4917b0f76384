using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Google.Protobuf;
using Newtonsoft.Json;
using Google.Telvino.Gdmscience.Alphagenome.V1Main;
using ZstdNet;

using static Google.Telvino.Gdmscience.Alphagenome.V1Main.DnaClient;

namespace BioSupport.AlphaGenome
{
    public class AlphaGenomeOutputType
    {
        public string CellTypeSpecific;
        public Google.Telvino.Gdmscience.Alphagenome.V1Main.OutputType Type;
        public string Name;
        public string Detail;        
        public string MetadataIdentifier;
        public Google.Telvino.Gdmscience.Alphagenome.V1Main.OutputMetadata Metadata;
        public override string ToString()
        {
            return Name;
        }
    }
    public class AlphaGenomeOntologyName
    {
        public Google.Telvino.Gdmscience.Alphagenome.V1Main.OntologyTerm Ontology;
        public string Name;
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Ordering is by Name, ignoring case. The Ontology term takes no part in it.
        /// </summary>
        public static int Compare(AlphaGenomeOntologyName a, AlphaGenomeOntologyName b)
        {
            return string.Compare(a.Name, b.Name, true);
        }
    }
    public class BioMetaDataResponse
    {
        public List<OutputMetadata> Metadata { get; set; }        
        public string Error { get; set; }
    }
    public class BioVariantTracks
    {
        //alphagenome data
        [NonSerialized]
        internal Output RefOutput;
        //alphagenome data
        [NonSerialized]
        internal Output AltOutput;

        //results as variant track per reference track and variant track
        public string Chromosome { get; set; }
        public long Offset0Start { get; set; }
        public long Offset0End { get; set; }
        public long IntervalLength { get; set; }
        public string Error { get; set; }


        public List<BioVariantTrack> RefTracks { get; set; }
        public List<BioVariantTrack> AltTracks { get; set; }
    }

    /// <summary>
    /// Only this element type is marked serializable. The NonSerialized fields on BioVariantTracks
    /// hold the raw Output objects, which never appear in the JSON.
    /// </summary>
    [Serializable]
    public class BioVariantTrack
    {
        public double[,]? TrackData { get; set; }
        public List<Tuple<PerSequencePosition,double>>? JunctionScores { get; set; }
        public string[]? ColumnNames { get; set; }
        public string[]? Strand { get; set; }

        /// <summary>
        /// Folds every value of every track into the running extremes the caller passes in, so
        /// callers must seed maxTrackVal low and minTrackVal high. When basesLimit is above zero,
        /// only the first basesLimit rows are read. Zero or less means all rows, and tracks with
        /// null TrackData are skipped.
        /// </summary>
        public static void CalculateTrackMaxima(List<BioVariantTrack> tracks, ref double maxTrackVal, ref double minTrackVal, int basesLimit = 0)
        {
            for (int idx = 0; idx < tracks.Count; idx++)
            {
                BioVariantTrack track = tracks[idx];
                if (track.TrackData != null)
                {
                    int rows = track.TrackData.GetLength(0);
                    int cols = track.TrackData.GetLength(1);
                    for(int row = 0; row < rows; row++)
                    {
                        // Rows are bases, so row+1 is the count read so far. With basesLimit =
                        // 100, rows 0 to 99 are read and the loop stops at row 100.
                        if (basesLimit > 0 && row+1 > basesLimit)
                        {
                            break;
                        }
                        for(int col = 0; col < cols; col++)
                        {
                            double val = track.TrackData[row, col];
                            if (val > maxTrackVal) maxTrackVal = val;
                            if (val < minTrackVal) minTrackVal = val;
                        }
                    }
                }
            }
        }
    }


    public static class ToStringExtensions
    {
        public static string ToDisplayString(this Google.Telvino.Gdmscience.Alphagenome.V1Main.Interval interval)
        {
            // Length is End minus Start, so chr9:100-250 shows Length=150 with no extra base added
            // for either end.
            return $"{interval.Chromosome}:{interval.Start}-{interval.End}  (Length={interval.End-interval.Start})";
        }
    }


    public class WindowsVersionInfo
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        public static Version GetWindowsVersion()
        {
            var versionInfo = new OSVERSIONINFOEX();
            // The size field has to be set before the call. Marshal.SizeOf counts the 128-char
            // ByValTStr in its marshalled width.
            versionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));

            // A zero return means success. Any other return throws instead of handing back a
            // default version.
            if (RtlGetVersion(ref versionInfo) == 0)
            {
                return new Version(versionInfo.dwMajorVersion, versionInfo.dwMinorVersion, versionInfo.dwBuildNumber);
            }

            throw new InvalidOperationException("RtlGetVersion failed.");
        }
    }



}
