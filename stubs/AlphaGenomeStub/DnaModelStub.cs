// A stand-in for the AlphaGenome service, for runs and tests where the real one can't be reached.
// It is no model: it computes every answer from the request, so that GenomeTools' own code runs
// on real protocol traffic. Any non-empty API key is accepted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Telvino.Gdmscience.Alphagenome.V1Main;
using Grpc.Core;
using ZstdNet;

namespace AlphaGenomeStub
{
    public class DnaModelStub : DnaModelService.DnaModelServiceBase
    {
        // The catalogue is built from these lists.
        private static readonly OntologyTerm[] Terms =
        {
            new OntologyTerm() { OntologyType = OntologyType.Uberon, Id = 955 },
            new OntologyTerm() { OntologyType = OntologyType.Cl, Id = 1 },
            new OntologyTerm() { OntologyType = OntologyType.Cl, Id = 2 }
        };
        private static readonly Strand[] Strands = { Strand.Positive, Strand.Negative, Strand.Unstranded };
        private static readonly long[] Lengths = { 2048, 16384, 131072, 524288, 1048576 };
        // Bytes of values in one tensor_chunk, before compression.
        private const int ChunkSize = 1024;

        public override async Task GetMetadata(MetadataRequest request, IServerStreamWriter<MetadataResponse> responseStream, ServerCallContext context)
        {
            CheckApiKey(context);
            if (request.Organism == Organism.Unspecified)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "The organism is not set."));
            }
            foreach (OutputType type in Enum.GetValues<OutputType>().Where(t => t != OutputType.Unspecified))
            {
                OutputMetadata metadata = new OutputMetadata() { OutputType = type };
                if (type == OutputType.SpliceJunctions)
                {
                    metadata.Junctions = new JunctionsMetadata() { Metadata = { Junctions() } };
                }
                else if (type != OutputType.ContactMaps)
                {
                    metadata.Tracks = new TracksMetadata() { Metadata = { Tracks(type) } };
                }
                await responseStream.WriteAsync(new MetadataResponse() { OutputMetadata = { metadata } });
            }
        }

        public override async Task PredictInterval(IAsyncStreamReader<PredictIntervalRequest> requestStream, IServerStreamWriter<PredictIntervalResponse> responseStream, ServerCallContext context)
        {
            CheckApiKey(context);
            await requestStream.MoveNext();
            PredictIntervalRequest request = requestStream.Current;
            CheckRequest(request.Interval, null);
            foreach (OutputType type in request.RequestedOutputs)
            {
                List<TensorChunk> chunks;
                await responseStream.WriteAsync(new PredictIntervalResponse() { Output = Predict(type, request.Interval, request.OntologyTerms, null, out chunks) });
                foreach (TensorChunk chunk in chunks)
                {
                    await responseStream.WriteAsync(new PredictIntervalResponse() { TensorChunk = chunk });
                }
            }
        }

        public override async Task PredictVariant(IAsyncStreamReader<PredictVariantRequest> requestStream, IServerStreamWriter<PredictVariantResponse> responseStream, ServerCallContext context)
        {
            CheckApiKey(context);
            await requestStream.MoveNext();
            PredictVariantRequest request = requestStream.Current;
            CheckRequest(request.Interval, request.Variant);
            foreach (OutputType type in request.RequestedOutputs)
            {
                List<TensorChunk> chunks;
                await responseStream.WriteAsync(new PredictVariantResponse() { ReferenceOutput = Predict(type, request.Interval, request.OntologyTerms, null, out chunks) });
                foreach (TensorChunk chunk in chunks)
                {
                    await responseStream.WriteAsync(new PredictVariantResponse() { TensorChunk = chunk });
                }
                await responseStream.WriteAsync(new PredictVariantResponse() { AlternateOutput = Predict(type, request.Interval, request.OntologyTerms, request.Variant, out chunks) });
                foreach (TensorChunk chunk in chunks)
                {
                    await responseStream.WriteAsync(new PredictVariantResponse() { TensorChunk = chunk });
                }
            }
        }

        private static void CheckApiKey(ServerCallContext context)
        {
            if (string.IsNullOrEmpty(context.RequestHeaders.GetValue("x-goog-api-key")))
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "The x-goog-api-key header is missing."));
            }
        }

        private static void CheckRequest(Interval interval, Variant variant)
        {
            if (Lengths.Contains(interval.End - interval.Start) == false)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, $"The interval length {interval.End - interval.Start} is not one of {string.Join(", ", Lengths)}."));
            }
            // Variant positions are 1-based, interval bounds 0-based with the end exclusive.
            if (variant != null && (variant.Position <= interval.Start || variant.Position > interval.End))
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, $"The variant at {variant.Position} is outside the interval."));
            }
        }

        // A track per ontology term and strand, for every output type but SPLICE_JUNCTIONS
        // (junctions instead) and CONTACT_MAPS (none).
        private static List<TrackMetadata> Tracks(OutputType type)
        {
            if (type == OutputType.SpliceJunctions || type == OutputType.ContactMaps)
            {
                return new List<TrackMetadata>();
            }
            return Terms.SelectMany(term => Strands.Select(strand => new TrackMetadata() { Name = $"{type} {TermName(term)} {strand}", Strand = strand, OntologyTerm = term })).ToList();
        }

        private static List<JunctionMetadata> Junctions()
        {
            return Terms.Select(term => new JunctionMetadata() { Name = $"{OutputType.SpliceJunctions} {TermName(term)}", OntologyTerm = term }).ToList();
        }

        private static string TermName(OntologyTerm term)
        {
            return $"{term.OntologyType.ToString().ToUpperInvariant()}:{term.Id}";
        }

        // With no ontology terms requested, every track is.
        private static bool Requested(OntologyTerm term, IList<OntologyTerm> terms)
        {
            return terms.Count == 0 || terms.Contains(term);
        }

        /// <summary>
        /// The output of one type for the requested tracks, with variant for the alternate one.
        /// Its values go into chunks, to be sent after it.
        /// </summary>
        private static Output Predict(OutputType type, Interval interval, IList<OntologyTerm> terms, Variant variant, out List<TensorChunk> chunks)
        {
            Output output = new Output() { OutputType = type };
            if (type == OutputType.SpliceJunctions)
            {
                List<JunctionMetadata> tracks = Junctions().Where(track => Requested(track.OntologyTerm, terms)).ToList();
                // Three junctions inside the interval, each an eighth of it long.
                long eighth = (interval.End - interval.Start) / 8;
                List<Interval> junctions = Enumerable.Range(0, 3).Select(i => new Interval()
                {
                    Chromosome = interval.Chromosome,
                    Start = interval.Start + eighth * (2 * i + 1),
                    End = interval.Start + eighth * (2 * i + 2),
                    Strand = Strands[i]
                }).ToList();
                byte[] data = junctions.SelectMany(junction => tracks.SelectMany(track => BitConverter.GetBytes((float)Value(junction.Start, track.Name, variant)))).ToArray();
                output.JunctionData = new JunctionData()
                {
                    Values = Values(new[] { junctions.Count, tracks.Count }, DataType.Float32, data, out chunks),
                    Metadata = { tracks },
                    Junctions = { junctions },
                    Interval = interval
                };
            }
            else
            {
                List<TrackMetadata> tracks = Tracks(type).Where(track => Requested(track.OntologyTerm, terms)).ToList();
                long resolution = type == OutputType.ChipHistone || type == OutputType.ChipTf ? 128 : 1;
                int rows = (int)((interval.End - interval.Start) / resolution);
                // bfloat16 is the upper half of a float32.
                byte[] data = Enumerable.Range(0, rows).SelectMany(row => tracks.SelectMany(track =>
                    BitConverter.GetBytes((ushort)(BitConverter.SingleToInt32Bits((float)Value(interval.Start + row * resolution, track.Name, variant)) >> 16)))).ToArray();
                output.TrackData = new TrackData()
                {
                    Values = Values(new[] { rows, tracks.Count }, DataType.Bfloat16, data, out chunks),
                    Metadata = { tracks },
                    Resolution = resolution,
                    Interval = interval
                };
            }
            return output;
        }

        /// <summary>
        /// A made-up value of a track at a 0-based genomic coordinate. With a variant, the
        /// coordinates within 128 bases of it are raised by an amount that depends on the
        /// alternate bases.
        /// </summary>
        private static double Value(long coordinate, string track, Variant variant)
        {
            double value = 1 + Math.Sin(coordinate / 50.0 + track.Sum(c => c));
            if (variant != null && Math.Abs(coordinate - (variant.Position - 1)) < 128)
            {
                value += 1 + variant.AlternateBases.Sum(c => c) % 4;
            }
            return value;
        }

        // A tensor whose data, flattened in row-major order, is split into ZSTD-compressed chunks.
        private static Tensor Values(int[] shape, DataType dataType, byte[] data, out List<TensorChunk> chunks)
        {
            using (Compressor compressor = new Compressor())
            {
                chunks = data.Chunk(ChunkSize).Select(part => new TensorChunk() { Data = ByteString.CopyFrom(compressor.Wrap(part)), CompressionType = CompressionType.Zstd }).ToList();
            }
            return new Tensor() { Shape = { shape }, DataType = dataType, ChunkCount = chunks.Count };
        }
    }
}
