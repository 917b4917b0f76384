/*
 * Fetches track metadata and predictions from the AlphaGenome gRPC service and turns the predicted
 * tensors into tracks of doubles. Predict builds a 2,048-base interval around a
 * chromosome:position and sends one interval or variant request over a duplex stream. It then
 * groups the streamed answers so that each output goes, with the tensor chunks that follow it,
 * through AddOutput and ReadValues. The service address and key are static fields that the caller
 * sets before either call. Small support types carry output and ontology names, the per-call
 * result, interval display text and the Windows version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Google.Protobuf;
using Grpc.Core;
using Newtonsoft.Json;
using Google.Telvino.Gdmscience.Alphagenome.V1Main;
using ZstdNet;

using static Google.Telvino.Gdmscience.Alphagenome.V1Main.DnaClient;

namespace BioSupport.AlphaGenome
{
    /// <summary>
    /// Describes one output track for display, and ToString returns Name alone, so lists and
    /// pickers show only that.
    /// </summary>
    public class AlphaGenomeOutputType
    {
        public string CellTypeSpecific;
        public OutputType Type;
        public string Name;
        public string Detail;        
        public string MetadataIdentifier;
        public OutputMetadata Metadata;
        public override string ToString()
        {
            return Name;
        }
    }
    /// <summary>
    /// Pairs an ontology term with its display name; Compare orders two of them by Name ignoring
    /// case and fits as a Comparison delegate for List.Sort.
    /// </summary>
    public class AlphaGenomeOntologyName
    {
        public OntologyTerm Ontology;
        public string Name;
        public override string ToString()
        {
            return Name;
        }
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
    /// <summary>
    /// Result of one Predict call, in 0-based, end-exclusive coordinates; AltTracks stays null
    /// unless a variant was given, and Error is set only on the object a caller builds after a
    /// failed call.
    /// </summary>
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
        /// <summary>
        /// Always PredictionLength for results from Predict, so it equals Offset0End minus
        /// Offset0Start.
        /// </summary>
        public long IntervalLength { get; set; }
        public string Error { get; set; }


        public List<BioVariantTrack> RefTracks { get; set; }
        public List<BioVariantTrack> AltTracks { get; set; }
    }

    [Serializable]
    public class BioVariantTrack
    {
        /// <summary>
        /// Row-major [position, track] values; only track_data outputs fill this, while junction
        /// outputs fill JunctionScores instead.
        /// </summary>
        public double[,]? TrackData { get; set; }
        /// <summary>
        /// Each entry is a junction's start and end relative to Offset0Start with its score for
        /// this single track.
        /// </summary>
        public List<Tuple<PerSequencePosition,double>>? JunctionScores { get; set; }
        public string[]? ColumnNames { get; set; }
        public string[]? Strand { get; set; }

        /// <summary>
        /// Widens maxTrackVal and minTrackVal over every value of every track that has TrackData,
        /// so callers seed them before the call (for example with double.MinValue and
        /// double.MaxValue). A basesLimit above zero reads only the first basesLimit rows: with 3,
        /// the row index stops after 2.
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
                        // row+1 is the 1-based row count, so the loop breaks on the first row
                        // beyond basesLimit.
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
        /// <summary>
        /// Start and End are printed as stored, so an interval from 100 to 2148 on chr9 shows as
        /// "chr9:100-2148  (Length=2048)".
        /// </summary>
        public static string ToDisplayString(this Interval interval)
        {
            return $"{interval.Chromosome}:{interval.Start}-{interval.End}  (Length={interval.End-interval.Start})";
        }
    }


    public class WindowsVersionInfo
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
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

        /// <summary>
        /// Reads the version straight from ntdll and returns major, minor and build number as a
        /// Version.
        /// </summary>
        public static Version GetWindowsVersion()
        {
            var versionInfo = new OSVERSIONINFOEX();
            // The size field has to be set before the call. Marshal.SizeOf counts the 128-char
            // ByValTStr in its marshalled width, two bytes a char as RtlGetVersion writes it.
            versionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));

            // RtlGetVersion returns an NTSTATUS, and zero means success.
            if (RtlGetVersion(ref versionInfo) == 0)
            {
                return new Version(versionInfo.dwMajorVersion, versionInfo.dwMinorVersion, versionInfo.dwBuildNumber);
            }

            throw new InvalidOperationException("RtlGetVersion failed.");
        }
    }

    /// <summary>
    /// Asks the AlphaGenome service, at AlphaGenomeUrl with APIKEY, for track metadata and for
    /// predicted tracks.
    /// </summary>
    public static class AlphaGenomeHelper
    {
        /// <summary>
        /// GetMetadata and Predict read both fields on each call, so they must be set first.
        /// </summary>
        public static string APIKEY = "";
        // Empty means the service's default address.
        public static string AlphaGenomeUrl = "";

        // The service's smallest supported interval length; the others are 16384, 131072, 524288
        // and 1048576.
        private const long PredictionLength = 2048;

        /// <summary>
        /// Returns every OutputMetadata of every MetadataResponse for homo sapiens, or for mus
        /// musculus when human is false. On failure it returns null and sets error.
        /// </summary>
        public static List<OutputMetadata> GetMetadata(out string error, bool human)
        {
            error = null;
            MetadataRequest request = new MetadataRequest() { Organism = human ? Organism.HomoSapiens : Organism.MusMusculus };
            try
            {
                // ToList runs inside the using block, so the whole stream is read before the call
                // is disposed.
                using (AsyncServerStreamingCall<MetadataResponse> call = CreateClient(AlphaGenomeUrl, APIKEY).GetMetadata(request))
                {
                    return ReadAll(call.ResponseStream).SelectMany(response => response.OutputMetadata).ToList();
                }
            }
            catch (RpcException ex)
            {
                // Only RpcException is caught; the status code and detail become the error text.
                error = $"{ex.StatusCode}: {ex.Status.Detail}";
                return null;
            }
        }

        /// <summary>
        /// Predicts the 2,048 bases centred on position (chromosome:position, 1-based, such as
        /// chr9:130611559) for one output type and the ontologies, with the variant when one is
        /// given. Splice junctions become tracks only when calculateJunctions is true. On failure
        /// it returns null and sets error.
        /// </summary>
        public static BioVariantTracks Predict(OutputType outputType, OntologyTerm[] ontologies, string position, out string error, string strand, Variant variant = null, bool calculateJunctions = false)
        {
            error = null;
            // The text must split into exactly two parts on ':', with a non-empty chromosome and
            // an integer position.
            string[] tokens = position.Split(':');
            long oneBased;
            if (tokens.Length != 2 || tokens[0].Length == 0 || long.TryParse(tokens[1], out oneBased) == false)
            {
                error = $"The position '{position}' is not chromosome:position, such as chr9:130611559.";
                return null;
            }

            // 0-based, end exclusive.
            BioVariantTracks tracks = new BioVariantTracks()
            {
                Chromosome = tokens[0],
                Offset0Start = oneBased - 1 - PredictionLength / 2,
                Offset0End = oneBased - 1 + PredictionLength / 2,
                IntervalLength = PredictionLength,
                RefTracks = new List<BioVariantTrack>(),
                AltTracks = variant == null ? null : new List<BioVariantTrack>()
            };
            // An unrecognised strand text, including ".", is sent as Unstranded.
            Interval interval = new Interval()
            {
                Chromosome = tracks.Chromosome,
                Start = tracks.Offset0Start,
                End = tracks.Offset0End,
                Strand = strand == "+" ? Strand.Positive : (strand == "-" ? Strand.Negative : Strand.Unstranded)
            };

            // ReadAll is lazy, so the stream is read by the foreach below, and RpcExceptions
            // raised while reading are caught here too.
            try
            {
                DnaModelService.DnaModelServiceClient client = CreateClient(AlphaGenomeUrl, APIKEY);
                IEnumerable<Tuple<Output, bool, TensorChunk>> answers;
                if (variant == null)
                {
                    // Both request kinds always name homo sapiens, whatever the interval.
                    PredictIntervalRequest request = new PredictIntervalRequest() { Interval = interval, Organism = Organism.HomoSapiens };
                    request.RequestedOutputs.Add(outputType);
                    request.OntologyTerms.Add(ontologies);
                    // The duplex call gets exactly one request, and Send completes the request
                    // stream before any answer is read.
                    AsyncDuplexStreamingCall<PredictIntervalRequest, PredictIntervalResponse> call = client.PredictInterval();
                    Send(call.RequestStream, request);
                    answers = ReadAll(call.ResponseStream).Select(a => Tuple.Create(a.Output, false, a.TensorChunk));
                }
                else
                {
                    PredictVariantRequest request = new PredictVariantRequest() { Interval = interval, Variant = variant, Organism = Organism.HomoSapiens };
                    request.RequestedOutputs.Add(outputType);
                    request.OntologyTerms.Add(ontologies);
                    AsyncDuplexStreamingCall<PredictVariantRequest, PredictVariantResponse> call = client.PredictVariant();
                    Send(call.RequestStream, request);
                    // A variant answer carries either a reference or an alternate output; the bool
                    // marks which, and AddOutput uses it to pick AltTracks or RefTracks.
                    answers = ReadAll(call.ResponseStream).Select(a => Tuple.Create(a.ReferenceOutput ?? a.AlternateOutput, a.AlternateOutput != null, a.TensorChunk));
                }

                // Each output is followed by the tensor_chunk answers of its values, if any.
                Output output = null;
                // Output and chunks gather one output at a time; an answer without a chunk starts
                // the next output and first flushes the one gathered so far.
                bool alternate = false;
                List<TensorChunk> chunks = new List<TensorChunk>();
                foreach (Tuple<Output, bool, TensorChunk> answer in answers)
                {
                    // Chunk answers are kept until the next output arrives, since they carry the
                    // values of the output before them.
                    if (answer.Item3 != null)
                    {
                        chunks.Add(answer.Item3);
                        continue;
                    }
                    // Any failure in AddOutput ends the whole prediction, so partial tracks are
                    // never returned.
                    if (output != null && AddOutput(tracks, output, alternate, chunks, calculateJunctions, out error) == false)
                    {
                        return null;
                    }
                    output = answer.Item1;
                    alternate = answer.Item2;
                    chunks.Clear();
                }
                // The last output has no later answer to trigger its flush, so it is added here
                // after the stream ends.
                if (output != null && AddOutput(tracks, output, alternate, chunks, calculateJunctions, out error) == false)
                {
                    return null;
                }
            }
            catch (RpcException ex)
            {
                error = $"{ex.StatusCode}: {ex.Status.Detail}";
                return null;
            }
            return tracks;
        }

        private static void Send<T>(IClientStreamWriter<T> requestStream, T request)
        {
            // Blocks on each async step; the completion tells the server that no more requests
            // follow.
            requestStream.WriteAsync(request).GetAwaiter().GetResult();
            requestStream.CompleteAsync().GetAwaiter().GetResult();
        }

        private static IEnumerable<T> ReadAll<T>(IAsyncStreamReader<T> responseStream)
        {
            // Blocks until each message arrives and yields it at once, ending when MoveNext
            // reports the end of the stream.
            while (responseStream.MoveNext(CancellationToken.None).GetAwaiter().GetResult())
            {
                yield return responseStream.Current;
            }
        }

        /// <summary>
        /// Turns one output into tracks: track_data into one BioVariantTrack, junction_data (with
        /// calculateJunctions) into one per junction track. Reference outputs go to RefTracks,
        /// alternate ones to AltTracks.
        /// </summary>
        private static bool AddOutput(BioVariantTracks tracks, Output output, bool alternate, List<TensorChunk> chunks, bool calculateJunctions, out string error)
        {
            error = null;
            // Also records the raw output as RefOutput or AltOutput, so a later output of the same
            // kind replaces the earlier one.
            List<BioVariantTrack> target = alternate ? tracks.AltTracks : tracks.RefTracks;
            if (alternate)
            {
                tracks.AltOutput = output;
            }
            else
            {
                tracks.RefOutput = output;
            }

            // The first tensor found among track data, junction data and plain data supplies the
            // values; plain data alone is read but adds no track.
            Tensor tensor = output.TrackData?.Values ?? output.JunctionData?.Values ?? output.Data;
            double[] values = tensor == null ? null : ReadValues(tensor, chunks, out error);
            if (error != null)
            {
                return false;
            }

            if (output.TrackData != null)
            {
                // The shape is [positions, tracks], and double[,] is row-major too.
                double[,] data = new double[tensor.Shape[0], tensor.Shape[1]];
                // BlockCopy counts bytes, hence the multiplication; with 2,048 positions and 3
                // tracks it copies 6,144 doubles, 49,152 bytes.
                Buffer.BlockCopy(values, 0, data, 0, values.Length * sizeof(double));
                target.Add(new BioVariantTrack()
                {
                    TrackData = data,
                    ColumnNames = output.TrackData.Metadata.Select(m => m.Name).ToArray(),
                    Strand = output.TrackData.Metadata.Select(m => StrandText(m.Strand)).ToArray()
                });
            }
            else if (output.JunctionData != null && calculateJunctions)
            {
                // The shape is [junctions, tracks]. Junction tracks have no strand of their own,
                // so Strand holds each junction's.
                JunctionData junctions = output.JunctionData;
                // Values are row-major [junction, track], so with 2 columns the score of junction
                // 1 in track 0 sits at index 1*2+0 = 2.
                int columns = tensor.Shape[1];
                for (int col = 0; col < columns; col++)
                {
                    target.Add(new BioVariantTrack()
                    {
                        JunctionScores = junctions.Junctions.Select((j, row) => Tuple.Create(new PerSequencePosition() { Start = j.Start - tracks.Offset0Start, End = j.End - tracks.Offset0Start }, values[row * columns + col])).ToList(),
                        ColumnNames = new[] { junctions.Metadata[col].Name },
                        Strand = junctions.Junctions.Select(j => StrandText(j.Strand)).ToArray()
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the tensor's data, from its array or from the chunks that followed it (each
        /// ZSTD-decompressed where it says so), and reads the values as double.
        /// </summary>
        private static double[] ReadValues(Tensor tensor, List<TensorChunk> chunks, out string error)
        {
            error = null;
            // An inline array is its own single chunk, and any chunks gathered from the stream are
            // ignored.
            if (tensor.PayloadCase == Tensor.PayloadOneofCase.Array)
            {
                chunks = new List<TensorChunk>() { tensor.Array };
            }
            else if (chunks.Count != tensor.ChunkCount)
            {
                // A mismatch means the stream ended or moved on before all chunks of this tensor
                // arrived.
                error = $"The answer ended with {chunks.Count} of the {tensor.ChunkCount} chunks of an output.";
                return null;
            }

            MemoryStream joined = new MemoryStream();
            foreach (TensorChunk chunk in chunks)
            {
                // Each chunk is decompressed on its own where it says so and appended in arrival
                // order.
                Stream data = new MemoryStream(chunk.Data.ToByteArray());
                if (chunk.CompressionType == CompressionType.Zstd)
                {
                    data = new DecompressionStream(data);
                }
                data.CopyTo(joined);
            }
            byte[] bytes = joined.ToArray();

            switch (tensor.DataType)
            {
                case DataType.Bfloat16:
                    // bfloat16 is the upper half of a float32.
                    return Enumerable.Range(0, bytes.Length / 2).Select(i => (double)BitConverter.Int32BitsToSingle(BitConverter.ToUInt16(bytes, i * 2) << 16)).ToArray();
                case DataType.Float16:
                    // Two bytes per value for float16, four for float32 and eight for float64,
                    // with any trailing partial value dropped.
                    return Enumerable.Range(0, bytes.Length / 2).Select(i => (double)BitConverter.ToHalf(bytes, i * 2)).ToArray();
                case DataType.Float32:
                    return Enumerable.Range(0, bytes.Length / 4).Select(i => (double)BitConverter.ToSingle(bytes, i * 4)).ToArray();
                case DataType.Float64:
                    return Enumerable.Range(0, bytes.Length / 8).Select(i => BitConverter.ToDouble(bytes, i * 8)).ToArray();
                default:
                    error = $"Values of type {tensor.DataType} are not supported.";
                    return null;
            }
        }

        private static string StrandText(Strand strand)
        {
            // Unstranded and any other value print as ".", the same text the command line uses for
            // no strand.
            return strand == Strand.Positive ? "+" : (strand == Strand.Negative ? "-" : ".");
        }
    }

}
