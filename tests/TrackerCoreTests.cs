/*
 * Feeds FlightTracker and FlightRecorder with synthetic one-second samples from the Flight builder
 * and checks the resulting PIREP, phase, confidence and trace. Flight keeps latitude, height, fuel
 * and clock between Step calls, so chained steps form one continuous flight; Run sets the
 * tracker's arrival point and pushes every sample through Process in order before the PIREP is
 * read. The recorder test calls Consider directly with chosen phases to observe its write rate.
 */
using PelroLin.Tracker.Core;
using Xunit;

namespace PelroLin.Tests;

/// <summary>The core tracker fed with samples one second apart, as an adapter delivers them.</summary>
public class TrackerCoreTests
{
    private static readonly DateTime Start = new(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>Builds a flight north from LSGG: each step lasts its seconds at a ground speed and a
    /// vertical speed; position and altitude follow from them.</summary>
    private sealed class Flight
    {
        public readonly List<SimSample> Samples = new();
        private double _lat = 46.2381, _altAgl, _fuel = 5000;
        private DateTime _time = Start;

        public Flight Step(int seconds, double gs, double vs = 0, int engines = 2, bool ground = true,
            bool paused = false, bool replay = false, bool slew = false, double jumpNm = 0)
        {
            for (var i = 0; i < seconds; i++)
            {
                _time = _time.AddSeconds(1);
                if (!paused)
                {
                    // gs/3600 is NM per second and 1 NM is 1/60 degree of latitude; a jump adds
                    // its miles on top.
                    _lat += (gs / 3600 + jumpNm) / 60;
                    // On the ground height is 0; airborne it follows vs/60 feet per second but
                    // never drops below 1 ft.
                    _altAgl = ground ? 0 : Math.Max(1, _altAgl + vs / 60);
                    // 0.5 kg per running engine per second; paused seconds advance only the clock.
                    _fuel -= engines * 0.5;
                }
                // Cleared after the first second, even a paused one, so a jump affects one sample
                // only.
                jumpNm = 0;
                Samples.Add(new SimSample
                {
                    UtcTime = _time, Latitude = _lat, Longitude = 6.1089, AltitudeMslFt = 1350 + _altAgl, AltitudeAglFt = _altAgl,
                    IndicatedAirspeedKt = gs, GroundSpeedKt = gs, HeadingTrueDeg = 0, VerticalSpeedFpm = ground ? 0 : vs,
                    OnGround = ground, FuelKg = _fuel, EnginesRunning = engines, EngineCount = 2,
                    Paused = paused, InReplay = replay, Slew = slew, AircraftIcao = "A320",
                });
            }
            return this;
        }

        public (double Lat, double Lon) Position => (_lat, 6.1089);

        /// <summary>
        /// 5 s engines off, 5 s running and still, 30 s taxiing at 10 kt, 20 s rolling at 120 kt:
        /// 60 ground samples.
        /// </summary>
        public static Flight Departure() => new Flight().Step(5, 0, engines: 0).Step(5, 0).Step(30, 10).Step(20, 120);
    }

    private static FlightTracker Run(Flight f, (double, double)? arrival = null)
    {
        // Without an explicit arrival the last position is used, so the final touchdown counts as
        // at the arrival.
        var tracker = new FlightTracker { ArrivalPoint = arrival ?? f.Position };
        foreach (var s in f.Samples) tracker.Process(s);
        return tracker;
    }

    [Fact]
    public void ShortFlightGivesCompletePirep()
    {
        var f = Flight.Departure().Step(60, 150, 1500, ground: false).Step(120, 200, 0, ground: false)
            .Step(60, 150, -1400, ground: false).Step(20, 100).Step(30, 10).Step(5, 0).Step(5, 0, engines: 0);
        var tracker = Run(f);
        var p = tracker.GetPirep(true);

        Assert.Equal(FlightPhase.Arrived, tracker.Phase);
        Assert.True(p.Complete);
        Assert.Single(p.Legs);
        var landing = Assert.Single(p.Landings);
        Assert.True(landing.AtArrival);
        // Samples 0-9 stand still, so block-off is sample 10, the first moving one, not engine
        // start.
        Assert.Equal(f.Samples[10].UtcTime, p.BlockOffUtc);
        // The last five samples have engines off; block-on is the first of them.
        Assert.Equal(f.Samples[^5].UtcTime, p.BlockOnUtc);
        // Airborne steps total 60 + 120 + 60 s = 4 min.
        Assert.Equal(4, p.FlightTimeMinutes, 1);
        Assert.Equal(p.FuelBlockOffKg!.Value - p.FuelBlockOnKg!.Value, p.FuelUsedKg!.Value, 1.0);
        Assert.True(p.MaxAltitudeFt > 2000);
        Assert.Equal(ConfidenceLevel.Clean, p.Confidence);
    }

    [Fact]
    public void ConfidenceFollowsTheWorstEvent()
    {
        ConfidenceLevel With(bool paused = false, bool replay = false, bool slew = false) =>
            Run(Flight.Departure().Step(10, 150, 1000, ground: false)
                .Step(3, 150, 1000, ground: false, paused: paused, replay: replay, slew: slew)
                .Step(10, 150, 1000, ground: false)).GetPirep().Confidence;

        // A pause alone leaves the flight Clean, replay asks for review, slew makes it Suspicious.
        Assert.Equal(ConfidenceLevel.Clean, With(paused: true));
        Assert.Equal(ConfidenceLevel.ToReview, With(replay: true));
        Assert.Equal(ConfidenceLevel.Suspicious, With(slew: true));
    }

    [Fact]
    public void BounceIsFoldedIntoItsLanding()
    {
        // Two seconds on the runway, two airborne at +100 fpm, then down again: one bounce inside
        // one landing.
        var f = Flight.Departure().Step(60, 150, 500, ground: false).Step(60, 140, -500, ground: false)
            .Step(2, 130).Step(2, 125, 100, ground: false).Step(20, 80).Step(10, 0).Step(3, 0, engines: 0);
        var p = Run(f).GetPirep(true);

        var landing = Assert.Single(p.Landings);
        Assert.Equal(1, landing.Bounces);
        Assert.Single(p.Legs);
        Assert.True(p.Complete);
    }

    [Fact]
    public void PositionJumpIsATeleportWithNoDistance()
    {
        var smooth = Run(Flight.Departure().Step(30, 150, 1000, ground: false)).GetPirep();
        var jumped = Run(Flight.Departure().Step(15, 150, 1000, ground: false)
            .Step(1, 150, 1000, ground: false, jumpNm: 20).Step(14, 150, 1000, ground: false)).GetPirep();

        var teleport = Assert.Single(jumped.Events, e => e.Type == FlightEventType.Teleport);
        Assert.Equal(EventSeverity.Critical, teleport.Severity);
        // Both flights cover 30 airborne seconds, so equal distances show the 20 NM jump added
        // nothing.
        Assert.Equal(smooth.DistanceNm, jumped.DistanceNm, 0.1);
        Assert.Equal(ConfidenceLevel.Suspicious, jumped.Confidence);
    }

    [Fact]
    public void PausedTimeIsNotFlightTime()
    {
        var p = Run(Flight.Departure().Step(60, 150, 1000, ground: false)
            .Step(120, 150, 1000, ground: false, paused: true).Step(60, 150, 1000, ground: false)).GetPirep();

        // The 120 paused seconds are 2 paused minutes, left out of the 60 + 60 s flight time.
        Assert.Equal(2, p.PausedMinutes, 1);
        Assert.Equal(2, p.FlightTimeMinutes, 1);
        Assert.Contains(p.Events, e => e.Type == FlightEventType.Pause && e.Severity == EventSeverity.Info);
    }

    [Fact]
    public void RecorderLimitsItsRateButWritesEveryPhaseChange()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var recorder = new FlightRecorder(folder, Start);
        var parked = Flight.Departure().Samples;
        // Parked: one point every 15 s. A phase change is written at once.
        for (var i = 0; i < 5; i++) recorder.Consider(parked[i], FlightPhase.Preflight);
        recorder.Consider(parked[5], FlightPhase.TaxiOut);
        // Samples 0-4 give one point at the 15 s rate; the phase change at sample 5 adds the
        // second.
        Assert.Equal(2, recorder.PointCount);
        // Taxiing: one point every 2 s; paused samples are never written.
        for (var i = 10; i < 20; i++) recorder.Consider(parked[i], FlightPhase.TaxiOut);
        recorder.Consider(parked[20] with { Paused = true }, FlightPhase.TaxiIn, force: true);
        // Samples 10-19 at the 2 s rate add five (10, 12, 14, 16, 18); the forced paused sample
        // adds none.
        Assert.Equal(7, recorder.PointCount);
        // Each recorded point is one line of the trace file.
        Assert.Equal(7, File.ReadAllLines(recorder.TracePath).Length);
        Directory.Delete(folder, true);
    }
}
