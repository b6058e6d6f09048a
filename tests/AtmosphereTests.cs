// Through the add-on as example/ starts it, on example/'s star system.
using System;
using System.Linq;
using System.Threading;
using kOS.Safe.Encapsulation;
using kOS.Safe.Exceptions;
using KOSAtmosphere;
using UnityEngine;
using Xunit;

// The recorded main thread is one static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AtmosphereTests
{
    static Host Start(double ut = 0) { return new Host(ut, "Kerbin", 0, 0, 0, 0, 0, 0); }
    static double Number(Structure s) { return ((ScalarValue)s).GetDoubleValue(); }
    /// <summary>
    /// A missing key leaves v null, so Number throws NullReferenceException instead of returning a
    /// value.
    /// </summary>
    static double Field(Structure lexicon, string key) { Structure v; ((Lexicon)lexicon).TryGetValue(new StringValue(key), out v); return Number(v); }
    static Exception Error(Host host, string expression) { return Record.Exception(() => host.Evaluate(expression)); }

    [Fact]
    public void StartUpRecordsTheMainThreadAndRefusesOthers()
    {
        Host host = Start();
        Assert.Equal("Kerbin", host.Evaluate("ADDONS:ATM:SNAPSHOT:BODYNAME").ToString());
        Exception other = null;
        // This thread is not the one that built the Host, so the add-on must refuse with
        // InvalidOperationException. Join makes the captured exception visible before the
        // assertion.
        Thread thread = new Thread(() => other = Error(host, "ADDONS:ATM:SNAPSHOT")); thread.Start(); thread.Join();
        Assert.IsType<InvalidOperationException>(other);
    }

    [Fact]
    public void Available() { Assert.Equal("True", Start().Evaluate("ADDONS:ATM:AVAILABLE").ToString()); }

    [Fact]
    public void SnapshotOfTheVesselsBody()
    {
        Host host = Start(ut: 250);
        // EPOCHUT answers the universal time the Host was given, here 250.
        Assert.Equal(250, Number(host.Evaluate("ADDONS:ATM:SNAPSHOT:EPOCHUT")));
        Assert.Equal(70000, Number(host.Evaluate("ADDONS:ATM:SNAPSHOT:DEPTH")));
    }

    [Fact]
    public void SnapshotOfAnAirlessBodySamplesZero()
    {
        Host host = Start();
        Assert.Equal("Mun", host.Evaluate("ADDONS:ATM:SNAPSHOTBODY(Mun):BODYNAME").ToString());
        Structure sample = host.Evaluate("ADDONS:ATM:SNAPSHOTBODY(Mun):GETAT(latitude=5,longitude=5,altitude=10)");
        // An airless body still gives a full sample, with all four fields 0, rather than an error.
        Assert.All(new[] { "pressure", "temperature", "density", "temperature_offset" }, k => Assert.Equal(0, Field(sample, k)));
    }

    [Fact]
    public void GetAtAnswersTheIdealGas()
    {
        Structure s = Start().Evaluate("ADDONS:ATM:GETAT(latitude=10,longitude=20,altitude=5000,ut=3600,body=Laythe)");
        // Checks density against the ideal-gas relation p·0.0289644/(R·T), using the sample's own
        // pressure and temperature, to 9 decimal places.
        Assert.Equal(Field(s, "pressure") * 0.0289644 / (PhysicsGlobals.IdealGasConstant * Field(s, "temperature")), Field(s, "density"), 9);
        Assert.NotEqual(0, Field(s, "temperature_offset"));
    }

    [Fact]
    public void ColumnQueriesOfTheVessel()
    {
        Host host = Start();
        Structure s = host.Evaluate("ADDONS:ATM:GETAT(latitude=0,longitude=0,altitude=3000)");
        Assert.Equal(Field(s, "density"), Number(host.Evaluate("ADDONS:ATM:GETDENSITYAT(3000)")), 12);
        // 603000 is the 600000 m radius plus the 3000 m altitude, so g is taken at that height,
        // about 9.71. The scale height is then R·T/(0.0289644·g).
        double g = 3.5316e12 / Math.Pow(603000, 2);
        Assert.Equal(PhysicsGlobals.IdealGasConstant * Field(s, "temperature") / (0.0289644 * g), Number(host.Evaluate("ADDONS:ATM:GETSCALEHEIGHTAT(3000)")), 6);
    }

    [Fact]
    public void VesselReadings()
    {
        Host host = new Host(0, "Kerbin", 0, 0, 0, 1.2, 290, 101.3);
        // 101.3 kPa comes back as 101300, so PRESSURE answers in pascals, while density and
        // temperature pass through unchanged.
        Assert.Equal(new[] { 1.2, 290, 101300 }, new[] { "DENSITY", "TEMPERATURE", "PRESSURE" }.Select(s => Number(host.Evaluate("ADDONS:ATM:" + s))));
    }

    [Fact]
    public void SnapshotSuffixesAgree()
    {
        Host host = Start();
        Structure snapshot = host.Evaluate("ADDONS:ATM:SNAPSHOTBODY(Jool)");
        double density = Number(snapshot.GetSuffix("GETDENSITYAT", ScalarValue.Create(20000)));
        Assert.Equal(density, Field(snapshot.GetSuffix("GETCOLUMN", ScalarValue.Create(20000)), "density"));
        // GETALTFORDENSITY inverts GETDENSITYAT: the density at 20000 m maps back to 20000 within
        // 3 places.
        Assert.Equal(20000, Number(snapshot.GetSuffix("GETALTFORDENSITY", ScalarValue.Create(density))), 3);
        Assert.True(Number(snapshot.GetSuffix("GETSCALEHEIGHTAT", ScalarValue.Create(20000))) > 0);
        // GETAT on a snapshot gives the four fields pressure, temperature, density and
        // temperature_offset, also when ut is passed.
        Assert.Equal(4, ((Lexicon)host.Evaluate("ADDONS:ATM:SNAPSHOTBODY(Jool):GETAT(latitude=1,longitude=2,altitude=3,ut=500)")).Count());
    }

    [Fact]
    public void PredictorCalls()
    {
        Host host = Start();
        CelestialBody kerbin = host.Bodies["Kerbin"];
        AtmosphereVector spin = AtmosphereCapture.AngularVelocity(kerbin);
        Assert.Equal(2 * Math.PI / kerbin.rotationPeriod, spin.Y, 9);
        // The spin has magnitude 2π over the rotation period and points along Y only, the axis the
        // body turns about.
        Assert.Equal(0, spin.X * spin.X + spin.Z * spin.Z, 12);
        // An empty argument lexicon makes ForPrediction capture the vessel's own body, whose
        // radius is 600000.
        AtmosphereSnapshot snapshot = AtmosphereSnapshotValue.ForPrediction(new Lexicon(), host.Vessel, spin);
        Assert.Equal(600000, snapshot.BodyRadius);
        // The vessel sits at altitude 0, 600000 from the centre. Scaling its offset by
        // 601000/600000 gives a point 1000 m up, matching the 1000 used below.
        Vector3d p = (host.Vessel.CoMD - kerbin.position) * (601000 / 600000.0);
        AtmosphereSample sample = snapshot.EvaluatePosition(p.x, p.y, p.z, 0);
        Assert.Equal(Number(host.Evaluate("ADDONS:ATM:GETDENSITYAT(1000)")), sample.Density, 9);
        Assert.Equal(Number(host.Evaluate("ADDONS:ATM:GETSCALEHEIGHTAT(1000)")), snapshot.ScaleHeight(1000, sample.TemperatureK), 6);
    }

    [Fact]
    public void CaptureRefusals()
    {
        Host host = Start();
        Assert.Contains("sun", Error(host, "ADDONS:ATM:SNAPSHOTBODY(Sun)").Message);
        CelestialBody kerbin = host.Bodies["Kerbin"];
        // A body that overrides GetAtmoThermalStats, even with an empty body as CustomThermal
        // does, is refused with NotSupportedException.
        Assert.IsType<NotSupportedException>(Record.Exception(() => AtmosphereCapture.Capture(new CustomThermal { bodyName = "X", Radius = 1, rotationPeriod = 1, orbit = kerbin.orbit })));
        // Each change is undone before the next, so every refusal has one cause: a looping
        // temperature curve, then a weighted pressure key, then eccentricity 1.
        kerbin.atmosphereTemperatureCurve.Curve.postWrapMode = WrapMode.Loop;
        Assert.Contains("Looping", Error(host, "ADDONS:ATM:SNAPSHOTBODY(Kerbin)").Message);
        kerbin.atmosphereTemperatureCurve.Curve.postWrapMode = WrapMode.ClampForever;
        kerbin.atmospherePressureCurve.Curve.keys[1].weightedMode = WeightedMode.Both;
        Assert.Contains("Weighted", Error(host, "ADDONS:ATM:SNAPSHOTBODY(Kerbin)").Message);
        kerbin.atmospherePressureCurve.Curve.keys[1].weightedMode = WeightedMode.None;
        kerbin.orbit.eccentricity = 1;
        Assert.Contains("elliptical", Error(host, "ADDONS:ATM:SNAPSHOTBODY(Kerbin)").Message);
    }

    class CustomThermal : CelestialBody { public override void GetAtmoThermalStats() { } }

    [Fact]
    public void GetAtRefusesBadArguments()
    {
        Host host = Start();
        // The first four give KOSException: no latitude, a latitude that is text, an infinite
        // longitude, and a word that names no body. A latitude out of range gives
        // ArgumentOutOfRangeException instead.
        Assert.IsType<KOSException>(Error(host, "ADDONS:ATM:GETAT(longitude=0,altitude=0)"));
        Assert.IsType<KOSException>(Error(host, "ADDONS:ATM:GETAT(latitude=north,longitude=0,altitude=0)"));
        Assert.IsType<KOSException>(Error(host, "ADDONS:ATM:GETAT(latitude=0,longitude=Infinity,altitude=0)"));
        Assert.IsType<KOSException>(Error(host, "ADDONS:ATM:GETAT(latitude=0,longitude=0,altitude=0,body=Kerbal)"));
        Assert.IsType<ArgumentOutOfRangeException>(Error(host, "ADDONS:ATM:GETAT(latitude=91,longitude=0,altitude=0)"));
    }

    [Fact]
    public void AltitudeForDensity()
    {
        Host host = Start();
        Assert.IsType<ArgumentOutOfRangeException>(Error(host, "ADDONS:ATM:GETALTFORDENSITY(-0.1)"));
        // Density 0 maps to the atmosphere's top, 70000 on Kerbin, while a negative density is out
        // of range.
        Assert.Equal(70000, Number(host.Evaluate("ADDONS:ATM:GETALTFORDENSITY(0)")));
        double density = Number(host.Evaluate("ADDONS:ATM:GETDENSITYAT(12345)"));
        // The R format writes the double so it parses back exactly, so the round trip to 12345
        // tests only the inversion.
        Assert.Equal(12345, Number(host.Evaluate("ADDONS:ATM:GETALTFORDENSITY(" + density.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ")")), 3);
    }

    [Theory]
    [InlineData("Jool")]
    [InlineData("Laythe")]
    public void LaterUtAgreesWithAFreshCapture(string body)
    {
        string place = "latitude=35,longitude=-70,altitude=4000,body=" + body;
        Structure later = Start().Evaluate("ADDONS:ATM:GETAT(" + place + ",ut=3000000)");
        // The same place is asked two ways: at ut 3000000 from a Host started at 0, and at its
        // current time from a Host started at 3000000.
        Structure fresh = Start(ut: 3000000).Evaluate("ADDONS:ATM:GETAT(" + place + ")");
        // Makes sure the later time really moves the temperature offset, so the agreement below is
        // not trivial.
        Assert.NotEqual(Field(Start().Evaluate("ADDONS:ATM:GETAT(" + place + ")"), "temperature_offset"), Field(later, "temperature_offset"), 1);
        Assert.Equal(Field(fresh, "temperature_offset"), Field(later, "temperature_offset"), 3);
        Assert.Equal(1, Field(later, "density") / Field(fresh, "density"), 6);
    }

    [Fact]
    public void CurveRules()
    {
        Host host = Start();
        CelestialBody kerbin = host.Bodies["Kerbin"];
        // Below the first key the pressure curve clamps to its value.
        Assert.Equal(101325, Field(host.Evaluate("ADDONS:ATM:GETAT(latitude=0,longitude=0,altitude=-50)"), "pressure"), 1);
        // This curve is swapped in after the Host starts, and GETAT below still sees it. The
        // infinite out-tangent holds the first key's 250 as a step until the key at 70000.
        kerbin.atmosphereTemperatureCurve = new FloatCurve(new Keyframe(0, 250, 0, float.PositiveInfinity), new Keyframe(70000, 200));
        // At 42000 m the altitude solar multiplier is its key's 0.3.
        Structure s = host.Evaluate("ADDONS:ATM:GETAT(latitude=0,longitude=0,altitude=42000)");
        Assert.Equal(250, Field(s, "temperature") - 0.3 * Field(s, "temperature_offset"), 3);
        kerbin.atmosphereTemperatureCurve = new FloatCurve(new Keyframe(0, 250), new Keyframe(0, 200));
        Assert.Contains("increasing", Error(host, "ADDONS:ATM:SNAPSHOTBODY(Kerbin)").Message);
    }

    [Fact]
    public void ForPredictionRules()
    {
        Host host = Start();
        CelestialBody kerbin = host.Bodies["Kerbin"];
        AtmosphereVector spin = AtmosphereCapture.AngularVelocity(kerbin);
        Structure value = host.Evaluate("ADDONS:ATM:SNAPSHOT");
        Lexicon args = new Lexicon(); args.Add(new StringValue("atmosphere"), value);
        AtmosphereSnapshot snapshot = AtmosphereSnapshotValue.ForPrediction(args, host.Vessel, spin);
        // Given a snapshot under the atmosphere key, ForPrediction hands back that very model, not
        // a copy.
        Assert.Same(((AtmosphereSnapshotValue)value).Model, snapshot);
        Vector3d p = kerbin.GetWorldSurfacePosition(20, 30, 2000) - kerbin.position;
        Structure at = host.Evaluate("ADDONS:ATM:SNAPSHOT:GETAT(latitude=20,longitude=30,altitude=2000)");
        // EvaluatePosition on body-relative coordinates at time 0 agrees with GETAT at the same
        // latitude, longitude and altitude.
        Assert.Equal(Field(at, "temperature"), snapshot.EvaluatePosition(p.x, p.y, p.z, 0).TemperatureK, 3);
        // Refused in turn: a spin 0.1% off the body's, a snapshot of Jool for a vessel at Kerbin,
        // and a value that is not a snapshot.
        Assert.Throws<KOSException>(() => AtmosphereSnapshotValue.ForPrediction(args, host.Vessel, spin * 1.001));
        Lexicon other = new Lexicon(); other.Add(new StringValue("atmosphere"), host.Evaluate("ADDONS:ATM:SNAPSHOTBODY(Jool)"));
        Assert.Throws<KOSException>(() => AtmosphereSnapshotValue.ForPrediction(other, host.Vessel, spin));
        Lexicon wrong = new Lexicon(); wrong.Add(new StringValue("atmosphere"), ScalarValue.Create(1));
        Assert.Throws<KOSException>(() => AtmosphereSnapshotValue.ForPrediction(wrong, host.Vessel, spin));
    }
}
