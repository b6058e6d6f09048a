// A small star system for the game's stand-in: the Sun, Kerbin with the Mun, Jool with Laythe.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StarSystem
{
    public static Dictionary<string, CelestialBody> Build()
    {
        CelestialBody sun = Body("Sun", 261600000, 1.1723328e18, 432000, null);
        sun.atmosphere = true; sun.atmosphereDepth = 600000; // air of its own, which the capture refuses
        CelestialBody kerbin = Body("Kerbin", 600000, 3.5316e12, 21549.425, new Orbit(0, 0, 13599840256, 0, 0, 3.14, 0, sun));
        // Absolute curves: kPa and K against altitude in metres.
        Air(kerbin, 70000, 0.0289644, 101.325, 288.15,
            new FloatCurve(new Keyframe(0, 101.325f, 0, -0.012f), new Keyframe(10000, 26.5f, -0.0025f, -0.0025f), new Keyframe(30000, 1.2f, -0.00006f, -0.00006f), new Keyframe(70000, 0, 0, 0)),
            new FloatCurve(new Keyframe(0, 288.15f), new Keyframe(16000, 210), new Keyframe(45000, 270), new Keyframe(70000, 200)));
        CelestialBody mun = Body("Mun", 200000, 6.5138398e10, 138984.38, new Orbit(0, 0, 12000000, 0, 0, 1.7, 0, kerbin));
        CelestialBody jool = Body("Jool", 6000000, 2.82528e14, 36000, new Orbit(1.304, 0.05, 68773560320, 52, 30, 0.1, 0, sun));
        // Normalized curves: fractions of the sea-level values against the fraction of the depth.
        Air(jool, 200000, 0.0022, 1519.875, 200,
            new FloatCurve(new Keyframe(0, 1, 0, -8), new Keyframe(0.25f, 0.12f, -0.8f, -0.8f), new Keyframe(0.6f, 0.005f, -0.025f, -0.025f), new Keyframe(1, 0)),
            new FloatCurve(new Keyframe(0, 1), new Keyframe(0.4f, 0.55f), new Keyframe(1, 0.35f)));
        jool.atmospherePressureCurveIsNormalized = jool.atmosphereTemperatureCurveIsNormalized = true;
        CelestialBody laythe = Body("Laythe", 500000, 1.962e12, 52980.879, new Orbit(0.5, 0.02, 27184000, 10, 45, 3.14, 0, jool));
        // No pressure or temperature curve: the lapse-rate formulas.
        Air(laythe, 50000, 0.0289644, 60, 282, new FloatCurve(), new FloatCurve());
        laythe.atmosphereUsePressureCurve = laythe.atmosphereUseTemperatureCurve = false;
        laythe.atmosphereTemperatureLapseRate = 0.004; laythe.atmosphereGasMassLapseRate = 5;
        Planetarium.fetch.Sun = sun;
        var bodies = new Dictionary<string, CelestialBody>(StringComparer.OrdinalIgnoreCase);
        foreach (CelestialBody b in new[] { sun, kerbin, mun, jool, laythe }) bodies.Add(b.bodyName, b);
        return bodies;
    }

    static CelestialBody Body(string name, double radius, double mu, double rotationPeriod, Orbit orbit)
    {
        return new CelestialBody { bodyName = name, Radius = radius, gravParameter = mu, rotationPeriod = rotationPeriod, orbit = orbit };
    }

    // The air and its thermal curves: offsets in K against altitude, latitude (degrees), the true
    // anomaly (degrees) and the place between periapsis and apoapsis.
    static void Air(CelestialBody b, double depth, double molarMass, double pressureKPa, double temperature, FloatCurve pressure, FloatCurve temperatureCurve)
    {
        b.atmosphere = b.atmosphereUsePressureCurve = b.atmosphereUseTemperatureCurve = true;
        b.atmosphereDepth = depth; b.atmosphereMolarMass = molarMass; b.atmospherePressureSeaLevel = pressureKPa; b.atmosphereTemperatureSeaLevel = temperature;
        b.atmospherePressureCurve = pressure; b.atmosphereTemperatureCurve = temperatureCurve;
        b.atmosphereTemperatureSunMultCurve = new FloatCurve(new Keyframe(0, 1), new Keyframe((float)depth * 0.6f, 0.3f), new Keyframe((float)depth, 0));
        b.latitudeTemperatureBiasCurve = new FloatCurve(new Keyframe(0, 12), new Keyframe(50, -5), new Keyframe(90, -40));
        b.latitudeTemperatureSunMultCurve = new FloatCurve(new Keyframe(0, 14), new Keyframe(90, 4));
        b.axialTemperatureSunBiasCurve = new FloatCurve(new Keyframe(0, -3), new Keyframe(90, 2), new Keyframe(180, 4), new Keyframe(270, -1), new Keyframe(360, -3));
        b.axialTemperatureSunMultCurve = new FloatCurve(new Keyframe(0, 0.2f), new Keyframe(90, 1.5f));
        b.eccentricityTemperatureBiasCurve = new FloatCurve(new Keyframe(0, 3), new Keyframe(1, -6));
    }
}
