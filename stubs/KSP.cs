// Stand-in for the game's own types (Kerbal Space Program): only the members the add-on and the
// example's host reach. The world is y-up and orbits are z-up, joined by .xzy; the sun sits at the
// origin, each body at its parent's position plus its orbit's, and every body turns about world y.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public Vector3d xzy { get { return new Vector3d(x, z, y); } }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double b) { return new Vector3d(a.x * b, a.y * b, a.z * b); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static explicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly }
    // The host creates every marked class at start-up; when and how often are not modelled.
    public KSPAddon(Startup startup, bool once) { }
}

public class FloatCurve
{
    public AnimationCurve Curve;
    public FloatCurve(params Keyframe[] keys) { Curve = new AnimationCurve(keys); }
}

public class Planetarium
{
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun;
    static double universalTime;
    public static double GetUniversalTime() { return universalTime; }
    public static void SetUniversalTime(double ut) { universalTime = ut; }
}

public static class PhysicsGlobals
{
    public static double IdealGasConstant = 8.314462618; // J/(mol K), for molar masses in kg/mol
    public static double SpaceTemperature = 4.0;
}

public static class ScaledSpace
{
    public static double InverseScaleFactor = 1.0 / 6000.0;
    public static Vector3d LocalToScaledSpace(Vector3d p) { return p * InverseScaleFactor; }
}

public class Vessel
{
    public CelestialBody mainBody;
    public Vector3d CoMD;
    // What the game sets for this frame from the vessel's surroundings.
    public double atmDensity, atmosphericTemperature, staticPressurekPa;
}

// A Kepler ellipse about referenceBody: angles in degrees, mean anomaly in radians at epoch.
public class Orbit
{
    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan; argumentOfPeriapsis = argPe; meanAnomalyAtEpoch = mEp; epoch = t; referenceBody = body;
    }
    public double period { get { return 2 * Math.PI * Math.Sqrt(Math.Pow(semiMajorAxis, 3) / referenceBody.gravParameter); } }
    public double PeR { get { return semiMajorAxis * (1 - eccentricity); } }
    public double ApR { get { return semiMajorAxis * (1 + eccentricity); } }
    public double radius { get { return semiMajorAxis * (1 - eccentricity * Math.Cos(EccentricAnomalyAtUT(Planetarium.GetUniversalTime()))); } }
    public double trueAnomaly { get { double E = EccentricAnomalyAtUT(Planetarium.GetUniversalTime()); return 2 * Math.Atan2(Math.Sqrt(1 + eccentricity) * Math.Sin(E / 2), Math.Sqrt(1 - eccentricity) * Math.Cos(E / 2)); } }

    public double getMeanAnomalyAtUT(double ut)
    {
        double M = (meanAnomalyAtEpoch + 2 * Math.PI / period * (ut - epoch)) % (2 * Math.PI);
        return M > Math.PI ? M - 2 * Math.PI : M < -Math.PI ? M + 2 * Math.PI : M;
    }
    double EccentricAnomalyAtUT(double ut)
    {
        double M = getMeanAnomalyAtUT(ut), E = eccentricity < 0.8 ? M : Math.PI * Math.Sign(M);
        for (int i = 0; i < 60; i++)
        {
            double f = E - eccentricity * Math.Sin(E) - M;
            if (Math.Abs(f) < 1e-15) break;
            E -= f / (1 - eccentricity * Math.Cos(E));
        }
        return E;
    }
    public Vector3d getRelativePositionAtUT(double ut)
    {
        double E = EccentricAnomalyAtUT(ut);
        return InSpace(semiMajorAxis * (Math.Cos(E) - eccentricity), semiMajorAxis * Math.Sqrt(1 - eccentricity * eccentricity) * Math.Sin(E));
    }
    public Vector3d getRelativePositionFromTrueAnomaly(double nu)
    {
        double r = semiMajorAxis * (1 - eccentricity * eccentricity) / (1 + eccentricity * Math.Cos(nu));
        return InSpace(r * Math.Cos(nu), r * Math.Sin(nu));
    }
    // Turns a point of the orbit's plane (x towards periapsis) by argument of periapsis,
    // inclination and ascending node into the z-up frame.
    Vector3d InSpace(double px, double py)
    {
        double w = argumentOfPeriapsis * Math.PI / 180, i = inclination * Math.PI / 180, o = LAN * Math.PI / 180;
        double u = Math.Cos(w) * px - Math.Sin(w) * py, v = Math.Sin(w) * px + Math.Cos(w) * py;
        return new Vector3d(Math.Cos(o) * u - Math.Sin(o) * Math.Cos(i) * v, Math.Sin(o) * u + Math.Cos(o) * Math.Cos(i) * v, Math.Sin(i) * v);
    }
}

public class CelestialBody
{
    public string bodyName;
    public double Radius, gravParameter, rotationPeriod;
    public Orbit orbit;
    public bool atmosphere, atmosphereUsePressureCurve, atmospherePressureCurveIsNormalized, atmosphereUseTemperatureCurve, atmosphereTemperatureCurveIsNormalized;
    public double atmosphereDepth, atmosphereMolarMass, atmospherePressureSeaLevel, atmosphereTemperatureSeaLevel, atmosphereTemperatureLapseRate, atmosphereGasMassLapseRate;
    public FloatCurve atmospherePressureCurve, atmosphereTemperatureCurve, atmosphereTemperatureSunMultCurve, latitudeTemperatureBiasCurve,
        latitudeTemperatureSunMultCurve, axialTemperatureSunBiasCurve, axialTemperatureSunMultCurve, eccentricityTemperatureBiasCurve;

    // The orbits up the chain at the current UT; a chain that loops counts each body once.
    public Vector3d position
    {
        get
        {
            Vector3d p = new Vector3d(0, 0, 0); HashSet<CelestialBody> seen = new HashSet<CelestialBody>();
            for (CelestialBody b = this; b != null && b.orbit != null && seen.Add(b); b = b.orbit.referenceBody) p += b.orbit.getRelativePositionAtUT(Planetarium.GetUniversalTime()).xzy;
            return p;
        }
    }
    // Longitude 0 lies along world x at UT 0.
    double TurnRadians { get { return Planetarium.GetUniversalTime() / rotationPeriod % 1 * 2 * Math.PI; } }
    Quaternion Rotation { get { return Quaternion.AngleAxis((float)(TurnRadians * 180 / Math.PI), Vector3.up); } }
    public Transform bodyTransform { get { return new Transform((Vector3)position, Rotation); } }
    public GameObject scaledBody { get { return new GameObject(new Transform((Vector3)ScaledSpace.LocalToScaledSpace(position), Rotation)); } }
    // The spin in the body's own frame, in the axis order that the capture swaps back.
    public Vector3d angularVelocity { get { return new Vector3d(0, 0, -2 * Math.PI / rotationPeriod); } }

    // Latitude 90 lies along world y; the body's turn moves longitude 0 from x towards -z.
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double phi = lat * Math.PI / 180, lambda = lon * Math.PI / 180 - TurnRadians;
        return position + new Vector3d(Math.Cos(phi) * Math.Cos(lambda), Math.Sin(phi), Math.Cos(phi) * Math.Sin(lambda)) * (Radius + alt);
    }

    // The game's thermal model; the capture looks it up by name only and computes its own.
    public virtual void GetAtmoThermalStats() { }

    // The body in body's chain whose orbit is about referenceBody (the last one reached if none).
    public static CelestialBody GetBodyReferencing(CelestialBody body, CelestialBody referenceBody)
    {
        HashSet<CelestialBody> seen = new HashSet<CelestialBody>();
        while (body.orbit != null && body.orbit.referenceBody != referenceBody && seen.Add(body)) body = body.orbit.referenceBody;
        return body;
    }
}
