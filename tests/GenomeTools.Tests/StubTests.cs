using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Google.Telvino.Gdmscience.Alphagenome.V1Main;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GenomeTools.Tests
{
    /// <summary>
    /// The stand-in AlphaGenome server, started once for all tests on a free port of 127.0.0.1.
    /// </summary>
    public class StubServer
    {
        public readonly string Url;

        public StubServer()
        {
            // Port 0 lets the OS pick a free port, which is released so the stub can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            string[] args = { "--urls", Url, "--Logging:LogLevel:Default=None" };
            // The stub's entry point blocks in app.Run, so it gets a background thread, which does
            // not keep the test process alive.
            new Thread(() => typeof(AlphaGenomeStub.DnaModelStub).Assembly.EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
            // Waits up to 100 tries of 100 ms for the port to accept; if it never does, the
            // constructor returns anyway and the tests fail on their own calls.
            for (int tries = 0; tries < 100; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// xUnit builds one StubServer for all tests in this class and hands it to each instance.
    /// </summary>
    public class StubTests : IClassFixture<StubServer>
    {
        private readonly string url;

        public StubTests(StubServer server)
        {
            url = server.Url;
        }

        private JObject Predict(params string[] args)
        {
            return ProgramTests.Run(new[] { "-action=predict", "-api=key", "-url=" + url, "-position=chr9:130611559" }.Concat(args).ToArray());
        }

        private static string[] Names(JToken track)
        {
            return track["ColumnNames"].ToObject<string[]>();
        }

        [Fact]
        public void Metadata()
        {
            JArray metadata = (JArray)ProgramTests.Run("-action=metadata", "-api=key", "-url=" + url)["Metadata"];

            // The stub writes one entry per OutputType except Unspecified; RnaSeq has 3 terms × 3
            // strands = 9 tracks, and splice junctions have one per term.
            Assert.Equal(11, metadata.Count);
            Assert.Equal(9, metadata.Single(m => (int)m["OutputType"] == (int)OutputType.RnaSeq)["Tracks"]["Metadata"].Count());
            Assert.Equal(3, metadata.Single(m => (int)m["OutputType"] == (int)OutputType.SpliceJunctions)["Junctions"]["Metadata"].Count());
        }

        [Fact]
        public void PredictInterval()
        {
            JObject result = Predict();

            // 1-based 130611559 is 130611558 0-based; the 2048-base interval starts 1024 before
            // it, at 130610534, and ends at 130612582.
            Assert.Equal(130610534, (long)result["Offset0Start"]);
            Assert.Equal(130612582, (long)result["Offset0End"]);
            Assert.Null(result["AltTracks"]);
            // Without -outputtype or -ontologies, only RnaSeq for UBERON:955 comes back, one
            // column per strand.
            JToken track = Assert.Single(result["RefTracks"]);
            double[,] data = track["TrackData"].ToObject<double[,]>();
            Assert.Equal(2048, data.GetLength(0));
            Assert.Equal(new[] { "RnaSeq UBERON:955 Positive", "RnaSeq UBERON:955 Negative", "RnaSeq UBERON:955 Unstranded" }, Names(track));
            Assert.Equal(new[] { "+", "-", "." }, track["Strand"].ToObject<string[]>());
            // The stand-in's values lie between 0 and 2.
            Assert.All(data.Cast<double>(), value => Assert.InRange(value, 0, 2));
        }

        [Fact]
        public void PredictVariant()
        {
            JObject result = Predict("-variant=chr9:130611559:G:A");

            double[,] reference = result["RefTracks"][0]["TrackData"].ToObject<double[,]>();
            // The stub raises the alternate value at row 1024 by 1 + 65 % 4 = 2 for base A, which
            // is 65; row 0 lies outside its 128-base window.
            double[,] alternate = result["AltTracks"][0]["TrackData"].ToObject<double[,]>();
            // Row 1024 is the variant's base; row 0 is 1024 bases away from it.
            Assert.NotEqual(reference[1024, 0], alternate[1024, 0]);
            Assert.Equal(reference[0, 0], alternate[0, 0]);
        }

        [Fact]
        public void SpliceJunctions()
        {
            JArray tracks = (JArray)Predict("-outputtype=SpliceJunctions", "-ontologies=CL:1,CL:2")["RefTracks"];

            // There is one track per requested term, CL:1 and CL:2, and UBERON:955 is left out.
            Assert.Equal(2, tracks.Count);
            Assert.Equal(new[] { "SpliceJunctions CL:1" }, Names(tracks[0]));
            Assert.Null(tracks[0]["TrackData"]);
            JToken junction = tracks[0]["JunctionScores"][0]["Item1"];
            // The first junction runs from one eighth to two eighths of 2048, that is 256 to 512,
            // as offsets inside the interval.
            Assert.Equal(256, (long)junction["Start"]);
            Assert.Equal(512, (long)junction["End"]);
            Assert.Equal(3, tracks[1]["JunctionScores"].Count());
        }

        [Fact]
        public void ErrorsComeBackAsJson()
        {
            // Without -api no key header is sent, and the error text starts with the gRPC status
            // code's name.
            Assert.StartsWith("Unauthenticated", (string)ProgramTests.Run("-action=predict", "-url=" + url, "-position=chr9:130611559")["Error"]);
            // Position 100 lies far outside the interval around -position, so the stub rejects the
            // variant.
            Assert.StartsWith("InvalidArgument", (string)Predict("-variant=chr9:100:G:A")["Error"]);
        }

        [Fact]
        public void OntologiesList()
        {
            // Entries that are not TYPE:number are skipped.
            Assert.Equal(new[] { "RnaSeq CL:2 Positive", "RnaSeq CL:2 Negative", "RnaSeq CL:2 Unstranded" }, Names(Predict("-ontologies=CL:x,CL:2,bad")["RefTracks"][0]));
            // An unknown type is still sent, and matches no track; no terms at all would match every track.
            Assert.Empty(Names(Predict("-ontologies=FOO:2")["RefTracks"][0]));
        }

        [Fact]
        public void OutputTypePicksTracks()
        {
            // The type name matches regardless of case.
            JToken track = Predict("-outputtype=chiphistone")["RefTracks"][0];
            // ChipHistone comes at a resolution of 128 bases.
            Assert.Equal(16, track["TrackData"].Count());
            Assert.All(Names(track), name => Assert.StartsWith("ChipHistone ", name));

            // An unrecognised type falls back to RnaSeq instead of giving an error.
            Assert.StartsWith("RnaSeq ", Names(Predict("-outputtype=nonsense")["RefTracks"][0])[0]);
        }
    }
}
