/*
 * Runs GenomeTools through its real entry point and checks the JSON it prints. Run, used by
 * StubTests too, swaps the process-wide Console.Out, so these tests cannot share the console with
 * tests running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BioSupport.AlphaGenome;
using GenomeTools;
using Newtonsoft.Json.Linq;
using Xunit;

// The program prints to Console.Out, which the tests redirect one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenomeTools.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the program through its own entry point and reads back the JSON it prints.
        /// </summary>
        public static JObject Run(params string[] args)
        {
            // The console is put back in the finally block, so an entry point that throws cannot
            // leave later tests writing into this StringWriter.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Reflection passes args as the single string[] parameter and wraps any exception
                // thrown inside in a TargetInvocationException.
                typeof(CommandLineArguments).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return JObject.Parse(output.ToString());
        }

        [Fact]
        public void PredictWithoutPositionPrintsError()
        {
            // No -position is given, so the error is expected before any connection is tried.
            JObject result = Run("-action=predict", "-url=http://127.0.0.1:1");

            Assert.Contains("not chromosome:position", (string)result["Error"]);
            Assert.Null(result["RefTracks"]);
        }

        [Fact]
        public void ArgumentForms()
        {
            // The arguments cover -name=value, a double dash with a colon (split at the first
            // colon only), a quoted value in the next argument, bare flags even before another
            // option or after a slash, and names in any case.
            CommandLineArguments args = new CommandLineArguments(new[] { "-a=1", "--b:x:y", "-c", "\"3\"", "-verbose", "-action=metadata", "/last" });

            Assert.Equal("1", args.GetValue("a"));
            Assert.Equal("x:y", args.GetValue("B"));
            Assert.Equal("3", args.GetValue("c"));
            Assert.Equal("metadata", args.GetValue("action"));
            Assert.True(args.HasFlag("verbose"));
            Assert.True(args.HasFlag("last"));
            Assert.False(args.HasFlag("d"));
        }

        [Fact]
        public void TrackMaximaHonourBasesLimitAndSkipNullData()
        {
            List<BioVariantTrack> tracks = new List<BioVariantTrack>()
            {
                new BioVariantTrack() { TrackData = new double[,] { { 1, -2 }, { 3, 0 }, { 9, -7 } } },
                new BioVariantTrack() { TrackData = null }
            };
            double max = double.MinValue, min = double.MaxValue;

            // A limit of 2 keeps only rows {1,-2} and {3,0}; the track with null data is passed
            // over without an exception.
            BioVariantTrack.CalculateTrackMaxima(tracks, ref max, ref min, 2);
            Assert.Equal(3, max);
            Assert.Equal(-2, min);

            BioVariantTrack.CalculateTrackMaxima(tracks, ref max, ref min);
            Assert.Equal(9, max);
            Assert.Equal(-7, min);
        }
    }
}
