/*
 * Takes main-thread snapshots of a celestial body's atmosphere and orbital state from KSP and
 * exposes them to kOS scripts. AtmosphereCapture copies everything into plain managed types: the
 * body's geometry and spin, the orbit chain linking it to the sun, and its atmosphere curves. It
 * checks each copied orbit and curve against the live game objects and throws
 * NotSupportedException for any it cannot reproduce. AtmosphereSnapshotValue wraps a finished
 * snapshot as a kOS structure whose suffixes evaluate it. ForPrediction either reuses a snapshot
 * passed in by a script or captures a new one from the vessel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using kOS.Safe;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using kOS.Safe.Utilities;
using kOS.Utilities;
using UnityEngine;

namespace KOSAtmosphere
{
    public static class AtmosphereCapture
    {
        static void RequireMainThread()
        {
            // A recorded id of zero rejects every call, so capture fails until the main thread has
            // been recorded.
            if (AtmosphereMainThread.ThreadId == 0 || Thread.CurrentThread.ManagedThreadId != AtmosphereMainThread.ThreadId) throw new InvalidOperationException("Capture atmosphere snapshots on the KSP main thread");
        }

        static AtmosphereVector Copy(Vector3d p) { return new AtmosphereVector(p.x, p.y, p.z); }

        public static AtmosphereVector AngularVelocity(CelestialBody body)
        {
            RequireMainThread();
            Vector3 av = (Vector3)body.angularVelocity;
            // The components are reordered to (x, -z, y) and then rotated by the body's facing.
            // ForPrediction compares this value against a predictor's spin within 1e-9, so both
            // sides must use this same conversion.
            return Copy(VesselUtils.GetFacing(body).Rotation * new Vector3(av.x, -av.z, av.y));
        }

        public static AtmosphereSnapshot Capture(CelestialBody body)
        {
            RequireMainThread();
            if (body == null) throw new ArgumentNullException("body");
            // With no vessel, the column points up through latitude 0, longitude 0.
            return Capture(body, Copy(body.GetWorldSurfacePosition(0, 0, 0) - body.position).Normalized);
        }

        public static AtmosphereSnapshot Capture(Vessel vessel)
        {
            RequireMainThread();
            if (vessel == null) throw new ArgumentNullException("vessel");
            // The column points up through the vessel's centre of mass, measured from its main
            // body's centre.
            return Capture(vessel.mainBody, Copy(vessel.CoMD - vessel.mainBody.position).Normalized);
        }

        public static AtmosphereSnapshot Capture(CelestialBody body, AtmosphereVector columnUp)
        {
            RequireMainThread();
            if (body == null) throw new ArgumentNullException("body");
            // Reflection finds the declaring type of GetAtmoThermalStats. A subclass that
            // overrides it would compute temperatures this copy cannot reproduce, so that body is
            // refused.
            if (body.GetType().GetMethod("GetAtmoThermalStats").DeclaringType != typeof(CelestialBody)) throw new NotSupportedException("Custom body thermal overrides require a dedicated atmosphere adapter");
            SnapshotData d = new SnapshotData();
            d.BodyName = body.bodyName;
            d.Epoch = Planetarium.GetUniversalTime();
            d.HasAir = body.atmosphere;
            d.Depth = body.atmosphereDepth;
            d.Radius = body.Radius;
            d.Mu = body.gravParameter;
            // The column is normalized again, so callers may pass a vector of any length.
            d.ColumnUp = columnUp.Normalized;
            d.Axis = Copy(body.bodyTransform.up);
            d.Spin = AngularVelocity(body);
            d.North = Copy(body.GetWorldSurfacePosition(90, 0, 0) - body.position).Normalized;
            d.ZeroLongitude = Copy(body.GetWorldSurfacePosition(0, 0, 0) - body.position).Normalized;
            d.EastLongitude = Copy(body.GetWorldSurfacePosition(0, 90, 0) - body.position).Normalized;
            // Bodies without air, or with a depth of zero or less, return a geometry-only snapshot
            // with HasAir forced false. They never need a sun or any curves.
            if (!d.HasAir || d.Depth <= 0) { d.HasAir = false; return new AtmosphereSnapshot(d); }
            CelestialBody sun = Planetarium.fetch.Sun;
            // A sun is required, and the body itself must not be the sun, because the solar and
            // seasonal terms below measure the body relative to the sun.
            if (sun == null || sun.scaledBody == null || body == sun) throw new NotSupportedException("A distinct primary sun is required for this atmosphere");
            d.Molar = body.atmosphereMolarMass; d.Gas = PhysicsGlobals.IdealGasConstant; d.Space = PhysicsGlobals.SpaceTemperature;
            d.PressureSea = body.atmospherePressureSeaLevel; d.TempSea = body.atmosphereTemperatureSeaLevel; d.Lapse = body.atmosphereTemperatureLapseRate; d.GasLapse = body.atmosphereGasMassLapseRate;
            d.UsePressure = body.atmosphereUsePressureCurve; d.PressureNormalized = body.atmospherePressureCurveIsNormalized; d.UseTemp = body.atmosphereUseTemperatureCurve; d.TempNormalized = body.atmosphereTemperatureCurveIsNormalized;
            // A 45-degree turn about the spin axis. Its direction follows the sign of
            // rotationPeriod, so a retrograde body gets the opposite turn.
            Quaternion rot = Quaternion.AngleAxis(45f * Mathf.Sign((float)body.rotationPeriod), body.bodyTransform.up);
            d.Lag = new FloatRotation(rot.x, rot.y, rot.z, rot.w);
            // Measured in scaled space, so offsets in metres are multiplied by InverseScale later to
            // match; e.g. a factor of 1/6000 turns 6000 m into 1 scaled unit.
            d.SunFromCenter = Copy(sun.scaledBody.transform.position - ScaledSpace.LocalToScaledSpace(body.position));
            d.InverseScale = ScaledSpace.InverseScaleFactor;
            // The orbit of the body in this hierarchy that circles the sun directly drives the
            // seasonal and eccentricity terms.
            Orbit main = CelestialBody.GetBodyReferencing(body, sun).orbit;
            d.SeasonOrbit = CopyOrbit(main, d.Epoch);
            d.Anomaly = main.trueAnomaly;
            // EccFraction runs from 0 at periapsis to 1 at apoapsis. For example, PeR 10 and ApR
            // 20 with radius 15 gives 0.5. A circular orbit gets NaN instead of dividing by a zero
            // span.
            d.EccFraction = main.eccentricity == 0 ? Double.NaN : (main.radius - main.PeR) / (main.ApR - main.PeR);
            d.EccSpan = main.ApR - main.PeR;
            // This cache lets an orbit that appears both as the seasonal orbit and as an orbit
            // term share one copy.
            var made = new Dictionary<Orbit, EllipticOrbit>();
            made[main] = d.SeasonOrbit;
            var signs = new Dictionary<Orbit, double>();
            // The body's chain adds -1 per orbit and the sun's chain adds +1. Orbits shared by
            // both chains sum to zero and are skipped below. For a moon of a sun-orbiting planet,
            // the moon's and planet's orbits both keep the weight -1.
            AddPath(body, -1, signs);
            AddPath(sun, 1, signs);
            List<OrbitTerm> terms = new List<OrbitTerm>();
            foreach (var item in signs)
            {
                // A zero weight means the two chains cancel on this orbit, so it contributes
                // nothing.
                if (item.Value == 0) continue;
                EllipticOrbit copy;
                if (!made.TryGetValue(item.Key, out copy)) { copy = CopyOrbit(item.Key, d.Epoch); made.Add(item.Key, copy); }
                terms.Add(new OrbitTerm(copy, item.Value));
            }
            d.OrbitTerms = terms.ToArray();
            d.Pressure = CopyCurve(body.atmospherePressureCurve, "pressure");
            d.Temperature = CopyCurve(body.atmosphereTemperatureCurve, "temperature");
            d.SunMult = CopyCurve(body.atmosphereTemperatureSunMultCurve, "altitude solar multiplier");
            d.LatBias = CopyCurve(body.latitudeTemperatureBiasCurve, "latitude bias");
            d.LatMult = CopyCurve(body.latitudeTemperatureSunMultCurve, "latitude solar multiplier");
            d.AxialBias = CopyCurve(body.axialTemperatureSunBiasCurve, "seasonal bias");
            d.AxialMult = CopyCurve(body.axialTemperatureSunMultCurve, "seasonal latitude multiplier");
            d.EccBias = CopyCurve(body.eccentricityTemperatureBiasCurve, "eccentricity bias");
            return new AtmosphereSnapshot(d);
        }

        static void AddPath(CelestialBody body, double sign, Dictionary<Orbit, double> signs)
        {
            HashSet<CelestialBody> seen = new HashSet<CelestialBody>();
            // The walk stops at a body with no orbit or one whose orbit references itself, which
            // is where a hierarchy ends.
            while (body != null && body.orbit != null && body.orbit.referenceBody != body)
            {
                // Seeing the same body twice means the reference chain loops, which would
                // otherwise never end.
                if (!seen.Add(body)) throw new InvalidOperationException("Cyclic celestial hierarchy");
                Orbit o = body.orbit;
                double old; signs.TryGetValue(o, out old); signs[o] = old + sign;
                body = o.referenceBody;
            }
        }

        static EllipticOrbit CopyOrbit(Orbit orbit, double epoch)
        {
            if (orbit == null) throw new NotSupportedException("Missing celestial orbit");
            // Positions at true anomaly 0 and pi/2, swizzled to xzy, give the two in-plane
            // directions the managed copy propagates from.
            Vector3d a = orbit.getRelativePositionFromTrueAnomaly(0).xzy, b = orbit.getRelativePositionFromTrueAnomaly(Math.PI / 2).xzy;
            EllipticOrbit copy = new EllipticOrbit(orbit.semiMajorAxis, orbit.eccentricity, orbit.getMeanAnomalyAtUT(epoch), orbit.period, Copy(a), Copy(b));
            // The copy is checked at the epoch and one hour later. The tolerance is the larger of
            // 1 cm and 1e-8 of the distance, so a distance of 1.3e10 m allows 130 m.
            foreach (double dt in new double[]{0, 3600})
            {
                AtmosphereVector installed = Copy(orbit.getRelativePositionAtUT(epoch + dt).xzy);
                if ((copy.Position(dt) - installed).Length > Math.Max(0.01, installed.Length * 1e-8)) throw new NotSupportedException("Installed celestial orbit disagrees with managed Kepler propagation");
            }
            return copy;
        }

        static HermiteCurve CopyCurve(FloatCurve source, string name)
        {
            if (source == null) throw new NotSupportedException("Missing atmosphere curve: " + name);
            UnityEngine.AnimationCurve c = source.Curve;
            // Only non-looping wrap modes are accepted, so each curve is evaluated once over its
            // keys rather than repeated.
            if (c.preWrapMode == WrapMode.Loop || c.preWrapMode == WrapMode.PingPong || c.postWrapMode == WrapMode.Loop || c.postWrapMode == WrapMode.PingPong) throw new NotSupportedException("Looping atmosphere curve: " + name);
            UnityEngine.Keyframe[] keys = c.keys; CurveKey[] copy = new CurveKey[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                UnityEngine.Keyframe k = keys[i];
                // CurveKey stores only time, value and the two tangents, so a weighted key could
                // not be reproduced.
                if (k.weightedMode != UnityEngine.WeightedMode.None) throw new NotSupportedException("Weighted atmosphere curve: " + name);
                copy[i] = new CurveKey(k.time, k.value, k.inTangent, k.outTangent);
            }
            return new HermiteCurve(copy);
        }
    }

    /// <summary>
    /// kOS structure wrapping an immutable snapshot. Each suffix reads Model and converts values to
    /// kOS scalars, strings or lexicons.
    /// </summary>
    [KOSNomenclature("AtmosphereSnapshot")]
    public sealed class AtmosphereSnapshotValue : Structure
    {
        public AtmosphereSnapshot Model { get; private set; }
        public AtmosphereSnapshotValue(AtmosphereSnapshot model)
        {
            Model = model;
            AddSuffix("EPOCHUT", new Suffix<ScalarValue>(() => ScalarValue.Create(Model.EpochUT)));
            AddSuffix("BODYNAME", new Suffix<StringValue>(() => new StringValue(Model.BodyName)));
            AddSuffix("DEPTH", new Suffix<ScalarValue>(() => ScalarValue.Create(Model.AtmosphereDepth)));
            AddSuffix("GETAT", new OneArgsSuffix<Lexicon, Lexicon>(GetAt));
            // Returns the full sample lexicon at altitude h along the snapshot's captured column.
            AddSuffix("GETCOLUMN", new OneArgsSuffix<Lexicon, ScalarValue>(h => Sample(Model.EvaluateColumn(h.GetDoubleValue()))));
            AddSuffix("GETDENSITYAT", new OneArgsSuffix<ScalarValue, ScalarValue>(h => ScalarValue.Create(Model.EvaluateColumn(h.GetDoubleValue()).Density)));
            // Inverse query: takes a density and returns the altitude the snapshot model gives for
            // it.
            AddSuffix("GETALTFORDENSITY", new OneArgsSuffix<ScalarValue, ScalarValue>(rho => ScalarValue.Create(Model.AltitudeForDensity(rho.GetDoubleValue()))));
            AddSuffix("GETSCALEHEIGHTAT", new OneArgsSuffix<ScalarValue, ScalarValue>(h => ScalarValue.Create(Model.ScaleHeightColumn(h.GetDoubleValue()))));
        }

        /// <summary>
        /// Latitude, longitude and altitude are required. ut is optional and defaults to the
        /// capture epoch.
        /// </summary>
        Lexicon GetAt(Lexicon args) { return Sample(Model.EvaluateGeographic(Number(args, "latitude"), Number(args, "longitude"), Number(args, "altitude"), OptionalNumber(args, "ut", Model.EpochUT))); }
        internal static double Number(Lexicon args, string key)
        {
            Structure value;
            // A null lexicon, a missing key and a non-scalar value all raise the same kOS error.
            if (args == null || !args.TryGetValue(new StringValue(key), out value) || !(value is ScalarValue)) throw new KOSException("Missing numeric atmosphere argument: " + key);
            // NaN or infinite values are rejected before they reach the model.
            double result = ((ScalarValue)value).GetDoubleValue(); if (!AtmosphereVector.Finite(result)) throw new KOSException("Atmosphere argument must be finite: " + key); return result;
        }
        internal static double OptionalNumber(Lexicon args, string key, double fallback)
        {
            // Only an absent key falls back. A key that is present but not numeric still fails
            // inside Number.
            Structure value; if (args == null || !args.TryGetValue(new StringValue(key), out value)) return fallback;
            return Number(args, key);
        }

        /// <summary>
        /// Lexicon keys are the names scripts read back. Temperature is in kelvin, and pressure in
        /// pascals.
        /// </summary>
        public static Lexicon Sample(AtmosphereSample sample)
        {
            Lexicon l = new Lexicon();
            l.Add(new StringValue("pressure"), ScalarValue.Create(sample.PressurePa));
            l.Add(new StringValue("temperature"), ScalarValue.Create(sample.TemperatureK));
            l.Add(new StringValue("density"), ScalarValue.Create(sample.Density));
            l.Add(new StringValue("temperature_offset"), ScalarValue.Create(sample.TemperatureOffsetK));
            return l;
        }

        public static AtmosphereSnapshot ForPrediction(Lexicon args, Vessel vessel, AtmosphereVector bodySpin)
        {
            Structure raw; AtmosphereSnapshot snapshot;
            // A script-supplied value must be a snapshot structure. Without one, a fresh capture
            // is taken, which requires the main thread.
            if (args.TryGetValue(new StringValue("atmosphere"), out raw)) { AtmosphereSnapshotValue value = raw as AtmosphereSnapshotValue; if (value == null) throw new KOSException("atmosphere must be ADDONS:ATM:SNAPSHOT()"); snapshot = value.Model; }
            else snapshot = AtmosphereCapture.Capture(vessel);
            // Bodies are matched by name, so a snapshot of a different body is refused.
            if (snapshot.BodyName != vessel.mainBody.bodyName) throw new KOSException("Atmosphere snapshot belongs to another body");
            // The predictor's spin must equal the captured spin to within 1e-9. Otherwise the
            // predictor and the atmosphere would rotate the body differently.
            if ((snapshot.AngularVelocity - bodySpin).Length > 1e-9) throw new KOSException("Initialize predictor body spin before capturing the atmosphere snapshot");
            return snapshot;
        }
    }
}
