/*
 * Tests the simulator telemetry source, recorded-flight replay and ATC model parsing without a
 * running simulator. UseFeed writes JSON lines to a file and points SIMCONNECT_FEED at it, and
 * MsfsSimConnectSource reads its samples from that file; when the variable points to a missing
 * file, reading throws COMException. AppTests reuses UseFeed and ParkedLine and shares this
 * class's collection, and Dispose clears the variable after each test.
 */
using System.Runtime.InteropServices;
using Sysaro.Sim.Msfs;
using Sysaro.Sim.Msfs.Replay;
using Sysaro.Sim.Msfs.SimConnect;
using Xunit;

namespace Sysaro.Tests;

[Collection("Process environment")]
public class SimTests : IDisposable
{
    /// <summary>
    /// A single parked-aircraft record keyed by simulator variable names. ATC ID is null so that
    /// the source reports it as unrecognized, and AppTests edits the Pause field to add a crash
    /// flag.
    /// </summary>
    public const string ParkedLine = """
        {"PLANE LATITUDE":50.03,"PLANE LONGITUDE":8.57,"PLANE ALTITUDE":364,"GROUND VELOCITY":0,"SIM ON GROUND":1,
         "TITLE":"Airbus A320neo","ATC MODEL":"ATCCOM.AC_MODEL_A20N.0.text","TRANSPONDER CODE:1":4608,"PLANE PITCH DEGREES":0.05,
         "ENG FUEL FLOW PPH:1":1000,"ENG FUEL FLOW PPH:2":1000,"GENERAL ENG COMBUSTION:1":1,"GENERAL ENG COMBUSTION:2":0,
         "ATC ID":null,"Pause":0}
        """;

    private readonly string _dir = Directory.CreateTempSubdirectory("sysaro-sim").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", null);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>Writes a feed file of the given lines and points SIMCONNECT_FEED at it.</summary>
    public static string UseFeed(string dir, params string[] lines)
    {
        var path = Path.Combine(dir, "feed.jsonl");
        // Each record is flattened onto one line, because every line of the .jsonl file holds one
        // record and the raw literals span several lines.
        File.WriteAllLines(path, lines.Select(line => line.ReplaceLineEndings("")));
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", path);
        return path;
    }

    [Fact]
    public async Task MsfsSimConnectSource_turns_feed_lines_into_samples()
    {
        UseFeed(_dir, ParkedLine);
        await using var source = MsfsSimConnectSource.CreateWithEventHandle(TimeSpan.FromMilliseconds(10));
        var exceptions = new List<SimConnectExceptionInfo>();
        source.ExceptionReceived += (_, info) => exceptions.Add(info);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        SimSample? sample = null;
        // Only the first sample is read, and the 10-second token makes a stalled source fail the
        // test.
        await foreach (var read in source.ReadSamplesAsync(timeout.Token))
        {
            sample = read;
            break;
        }

        Assert.NotNull(sample);
        Assert.Equal(50.03, sample.Latitude);
        Assert.True(sample.OnGround);
        Assert.Equal("Airbus A320neo", sample.Title);
        Assert.Equal("A20N", sample.ParsedAtcModel);
        Assert.Equal(1200, sample.Squawk);
        // Pitch 0.05 comes out in degrees with its sign flipped. Fuel flow adds both engines' 1000
        // pph and converts to kg/h at 0.45359237 kg per pound.
        Assert.Equal(-0.05 * 180 / Math.PI, sample.PitchDeg!.Value, 6);
        Assert.Equal(2000 * 0.45359237, sample.FuelFlowKgH!.Value, 6);
        // Only engine 1 shows combustion, so one engine counts as running.
        Assert.Equal(1, sample.EnginesRunning);
        Assert.True(sample.EngineRunning);
        Assert.False(sample.Paused);
        // The null ATC ID comes through ExceptionReceived as NAME_UNRECOGNIZED, and the sample is
        // still read.
        var unknown = Assert.Single(exceptions);
        Assert.Equal("ATC ID", unknown.VariableName);
        Assert.Equal("NAME_UNRECOGNIZED", unknown.Exception);
    }

    [Fact]
    public async Task MsfsSimConnectSource_throws_without_a_simulator()
    {
        // With the feed path pointing to a missing file, reading samples throws COMException.
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", Path.Combine(_dir, "missing.jsonl"));
        await using var source = MsfsSimConnectSource.CreateWithEventHandle();
        await Assert.ThrowsAsync<COMException>(async () =>
        {
            await foreach (var _ in source.ReadSamplesAsync())
            {
            }
        });
    }

    [Fact]
    public async Task A_recorded_flight_replays_into_frames_with_events()
    {
        var path = Path.Combine(_dir, "flight.json");
        await File.WriteAllTextAsync(path, """
            {"samples":[
              {"t":1000,"latitude":null,"longitude":null,"altitudeFt":null,"groundSpeedKt":null,"paused":false},
              {"t":2000,"latitude":50.03,"longitude":8.57,"altitudeFt":364,"groundSpeedKt":0,"onGround":true,"paused":false,
               "engineRunning":true,"pushbackState":1,"flapsLeftPct":10,"flapsRightPct":20,"navHasGlideSlope":true,"navHasLocalizer":false},
              {"t":3000,"latitude":50.03,"longitude":8.57,"altitudeFt":364,"groundSpeedKt":3,"onGround":true,"paused":false,
               "engineRunning":true,"simulationRate":4,"pushbackState":3,"flapsLeftPct":10,"flapsRightPct":20}
            ]}
            """);
        var source = await RecordedFlightSource.FromJsonFileAsync(path, TimeSpan.Zero);

        var frames = new List<SimTelemetryFrame>();
        await foreach (var frame in new SimTelemetryReader(source).ReadFramesAsync())
        {
            frames.Add(frame);
        }

        // The first sample has no position and yields no frame, so frames start at 2000.
        Assert.Equal([2000L, 3000L], frames.Select(f => f.Position.T));
        Assert.Equal(50.03, frames[0].Position.Lat);
        // FlapsPct is the mean of left 10 and right 20, which is 15; IlsActive is false because
        // the glideslope is present but the localizer is not.
        Assert.Equal(15, frames[0].Position.FlapsPct);
        Assert.False(frames[0].Position.IlsActive);
        // pushbackState 1 counts as pushback active and 3 does not.
        Assert.True(frames[0].Sample.PushbackActive);
        Assert.False(frames[1].Sample.PushbackActive);
        Assert.Equal(["engine_start"], frames[0].Events.Select(e => e.Type));
        Assert.Equal(["pause"], frames[1].Events.Select(e => e.Type));
    }

    /// <summary>
    /// The designator is taken after AC_MODEL_, AC_MODEL and a space, or $$:, up to the next dot.
    /// Plain text is trimmed and upper-cased. AC_MODEL with no designator, a name containing
    /// spaces, and null all give null.
    /// </summary>
    [Theory]
    [InlineData("ATCCOM.AC_MODEL_A20N.0.text", "A20N")]
    [InlineData("ATCCOM.AC_MODEL A320.0.text", "A320")]
    [InlineData("$$:B738", "B738")]
    [InlineData(" c172 ", "C172")]
    [InlineData("ATCCOM.AC_MODEL.0.text", null)]
    [InlineData("Boeing 737-800", null)]
    [InlineData(null, null)]
    public void AtcModelParser_reads_the_type_designator(string? atcModel, string? icao)
        => Assert.Equal(icao, AtcModelParser.ParseIcao(atcModel));
}
