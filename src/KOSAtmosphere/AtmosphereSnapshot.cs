/*
 * Models a body's atmosphere from a frozen set of captured values, so pressure, temperature and
 * density can be evaluated at any point and time offset. AtmosphereSnapshot copies a SnapshotData
 * bag when it is built. Every sampling query then funnels into EvaluateRotatingUp. That method
 * turns the sample direction by the body's spin, moves the sun by the elapsed motion of the orbit
 * terms, and feeds latitude, sun angle and season into Hermite curves. EllipticOrbit solves
 * Kepler's equation for those orbit terms and for the season. The snapshot holds only readonly
 * fields after construction.
 */
using System;
using System.Threading;
using UnityEngine;

namespace KOSAtmosphere
{
    /// <summary>
    /// Immutable double-precision 3-vector used for all body-centered geometry; every operator
    /// builds a new value.
    /// </summary>
    public struct AtmosphereVector
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public AtmosphereVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// Throws instead of producing NaN components when the length is zero, NaN or infinite, so
        /// a degenerate direction fails at once rather than spoiling later dot products.
        /// </summary>
        public AtmosphereVector Normalized {
            get {
                double length = Length;
                if (length <= 0d || !Finite(length)) {
                    throw new ArgumentException("Invalid radial vector");
                }
                return this / length;
            }
        }
        /// <summary>
        /// True only for ordinary numbers; NaN and both infinities fail.
        /// </summary>
        public static bool Finite(double x) { return !Double.IsNaN(x) && !Double.IsInfinity(x); }
        public static double Dot(AtmosphereVector a, AtmosphereVector b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static AtmosphereVector Cross(AtmosphereVector a, AtmosphereVector b) {
            return new AtmosphereVector(a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static AtmosphereVector operator +(AtmosphereVector a, AtmosphereVector b) {
            return new AtmosphereVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }
        public static AtmosphereVector operator -(AtmosphereVector a, AtmosphereVector b) {
            return new AtmosphereVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
        public static AtmosphereVector operator *(AtmosphereVector a, double b) { return new AtmosphereVector(a.X * b, a.Y * b, a.Z * b); }
        public static AtmosphereVector operator /(AtmosphereVector a, double b) { return new AtmosphereVector(a.X / b, a.Y / b, a.Z / b); }
        // Rodrigues rotation.
        public static AtmosphereVector Rotate(AtmosphereVector v, AtmosphereVector axis, double radians) {
            // The formula holds only for a unit-length axis; the caller in this file passes spin
            // divided by its own length. A zero angle returns v unchanged and skips the
            // trigonometry.
            if (radians == 0d) { return v; }
            double c = Math.Cos(radians), s = Math.Sin(radians), dot = Dot(axis, v);
            return v * c + Cross(axis, v) * s + axis * (dot * (1d - c));
        }
    }

    /// <summary>
    /// Single-precision copy of a vector; narrowing on construction makes the dot products in
    /// EvaluateRotatingUp run at float precision.
    /// </summary>
    internal struct FloatVector
    {
        internal readonly float X, Y, Z;
        internal FloatVector(AtmosphereVector v) { X = (float)v.X; Y = (float)v.Y; Z = (float)v.Z; }
        internal FloatVector(float x, float y, float z) { X = x; Y = y; Z = z; }
        internal static float Dot(FloatVector a, FloatVector b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
    }

    internal struct FloatRotation
    {
        internal readonly float X, Y, Z, W;
        internal FloatRotation(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        /// <summary>
        /// Multiplies p by the rotation matrix of the quaternion (X, Y, Z, W), which is a pure
        /// rotation only for a unit quaternion. Example: (0, 0, s, s) with s = √0.5 turns (1, 0, 0)
        /// into (0, 1, 0).
        /// </summary>
        internal FloatVector Apply(FloatVector p) {
            float x2 = X * 2f, y2 = Y * 2f, z2 = Z * 2f;
            float xx = X * x2, yy = Y * y2, zz = Z * z2;
            float xy = X * y2, xz = X * z2, yz = Y * z2, wx = W * x2, wy = W * y2, wz = W * z2;
            return new FloatVector(
                    (1f - (yy + zz)) * p.X + (xy - wz) * p.Y + (xz + wy) * p.Z,
                    (xy + wz) * p.X + (1f - (xx + zz)) * p.Y + (yz - wx) * p.Z,
                    (xz - wy) * p.X + (yz + wx) * p.Y + (1f - (xx + yy)) * p.Z);
        }
    }

    internal struct CurveKey
    {
        internal readonly float Time, Value, InTangent, OutTangent;
        internal CurveKey(float time,float value,float inTangent,float outTangent){Time=time;Value=value;InTangent=inTangent;OutTangent=outTangent;}
    }

    /// <summary>
    /// Piecewise cubic Hermite curve over sorted keys, held at the end values outside the key
    /// range.
    /// </summary>
    internal sealed class HermiteCurve
    {
        private readonly CurveKey[] keys;
        internal HermiteCurve(CurveKey[] source) {
            // Cloned, so changes to the caller's array after validation cannot reorder the keys.
            keys = (CurveKey[])source.Clone();
            for (int i = 0; i < keys.Length; i++) {
                // Times and values must be finite and times strictly increasing, which the binary
                // search relies on. Tangents may be infinite, because an infinite tangent means a
                // step, but NaN is rejected.
                if (!AtmosphereVector.Finite(keys[i].Time) || !AtmosphereVector.Finite(keys[i].Value) ||
                        Single.IsNaN(keys[i].InTangent) || Single.IsNaN(keys[i].OutTangent) ||
                        (i > 0 && keys[i].Time <= keys[i - 1].Time)) {
                    throw new NotSupportedException("Atmosphere curves require finite values and strictly increasing keys");
                }
            }
        }
        internal float Evaluate(float x) {
            // An empty curve evaluates to 0 everywhere.
            if (keys.Length == 0) { return 0f; }
            if (x <= keys[0].Time) { return keys[0].Value; }
            int last = keys.Length - 1;
            if (x >= keys[last].Time) { return keys[last].Value; }
            int lo = 0, hi = last;
            // Keeps keys[lo].Time <= x < keys[hi].Time, true at the start because of the two
            // clamps above, so the loop ends with adjacent keys bracketing x.
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (keys[mid].Time <= x) { lo = mid; } else { hi = mid; } }
            CurveKey k0 = keys[lo], k1 = keys[hi];
            // An infinite tangent on either side makes the segment a step that holds the left
            // key's value.
            if (Single.IsInfinity(k0.OutTangent) || Single.IsInfinity(k1.InTangent)) { return k0.Value; }
            // Differences are taken in double, and tangents are scaled by dt into the 0..1
            // parameter u. Example: keys (0, 0) and (10, 10) with zero tangents, x = 5, give u =
            // 0.5, both basis weights 0.5, and the result 5.
            double dt = k1.Time - (double)k0.Time, u = (x - (double)k0.Time) / dt;
            return (float)((2*u*u*u-3*u*u+1)*k0.Value + (u*u*u-2*u*u+u)*dt*k0.OutTangent +
                (-2*u*u*u+3*u*u)*k1.Value + (u*u*u-u*u)*dt*k1.InTangent);
        }
    }

    internal struct OrbitState
    {
        internal readonly AtmosphereVector Position;
        internal readonly double Radius, TrueAnomaly;
        internal OrbitState(AtmosphereVector p,double r,double anomaly){Position=p;Radius=r;TrueAnomaly=anomaly;}
    }

    internal sealed class EllipticOrbit
    {
        private readonly double major, eccentricity, mean0, motion, minor;
        private readonly AtmosphereVector periapsis, transverse;
        /// <summary>
        /// The checks use !(x &gt; 0) so NaN also fails; only 0 &lt;= e &lt; 1 is accepted, so
        /// parabolic and hyperbolic orbits throw.
        /// </summary>
        internal EllipticOrbit(double a,double e,double m,double period,AtmosphereVector p,AtmosphereVector q) {
            if (!(a>0) || !(period>0) || e<0 || e>=1 || !AtmosphereVector.Finite(a)||!AtmosphereVector.Finite(e)
                    || !AtmosphereVector.Finite(m)||!AtmosphereVector.Finite(period)) { throw new NotSupportedException("kOS-ATM requires elliptical celestial-body orbits"); }
            // motion is the mean angular rate per unit of period, and minor is the semi-minor axis
            // a·√(1 - e²). Normalizing p and q throws on a zero direction.
            major=a; eccentricity=e; mean0=m; motion=2*Math.PI/period; minor=a*Math.Sqrt(1-e*e); periapsis=p.Normalized; transverse=q.Normalized;
        }
        private double EccentricAnomaly(double elapsed) {
            // C# % keeps the dividend's sign, so M first lands in (-2π, 2π) and the two shifts
            // bring it into [-π, π].
            double M = (mean0 + motion * elapsed) % (2*Math.PI);
            if (M > Math.PI) { M -= 2*Math.PI; } if (M < -Math.PI) { M += 2*Math.PI; }
            // Solves E - e·sin E = M. The bracket [-π, π] always holds the root because f
            // increases in E when e < 1. For e ≥ 0.8 the start is the bracket end on M's side.
            double lo = -Math.PI, hi = Math.PI, E = eccentricity < .8 ? M : (M >= 0 ? Math.PI : -Math.PI);
            for (int i = 0; i < 64; i++) {
                double f = E - eccentricity * Math.Sin(E) - M;
                if (Math.Abs(f) < 2e-15) { return E; }
                // The sign of f narrows the bracket, and a Newton step that would leave it is
                // replaced by bisection, so the estimate stays bracketed. After 64 rounds the last
                // estimate is returned even if the 2e-15 tolerance was not met.
                if (f > 0) { hi = E; } else { lo = E; }
                double next = E - f / (1 - eccentricity * Math.Cos(E));
                E = (next > lo && next < hi) ? next : .5 * (lo + hi);
            }
            return E;
        }
        internal OrbitState StateAt(double elapsed) {
            double E = EccentricAnomaly(elapsed), c = Math.Cos(E), s = Math.Sin(E);
            // Plane position from E: a(cos E - e) along periapsis plus b·sin E along transverse.
            // Radius and true anomaly reuse the same E, so one Kepler solve serves all three.
            AtmosphereVector p = periapsis*(major*(c-eccentricity)) + transverse*(minor*s);
            return new OrbitState(p, major*(1-eccentricity*c), Math.Atan2(Math.Sqrt(1-eccentricity*eccentricity)*s, c-eccentricity));
        }
        /// <summary>
        /// Each accessor here solves Kepler's equation again; StateAt is cheaper when more than one
        /// value is needed.
        /// </summary>
        internal AtmosphereVector Position(double elapsed) { double E=EccentricAnomaly(elapsed);return periapsis*(major*(Math.Cos(E)-eccentricity))+transverse*(minor*Math.Sin(E)); }
        internal double TrueAnomaly(double elapsed) { double E=EccentricAnomaly(elapsed); return Math.Atan2(Math.Sqrt(1-eccentricity*eccentricity)*Math.Sin(E), Math.Cos(E)-eccentricity); }
        internal double Radius(double elapsed) { return major*(1-eccentricity*Math.Cos(EccentricAnomaly(elapsed))); }
    }

    /// <summary>
    /// All four fields are 0 above the atmosphere or on an airless body. TemperatureOffsetK is the
    /// latitude and season adjustment before the altitude curve scales it.
    /// </summary>
    public struct AtmosphereSample
    {
        public readonly double PressurePa;
        public readonly double TemperatureK;
        public readonly double Density;
        public readonly double TemperatureOffsetK;
        internal AtmosphereSample(double p,double t,double rho,double offset){PressurePa=p;TemperatureK=t;Density=rho;TemperatureOffsetK=offset;}
    }

    /// <summary>
    /// Mutable bag of captured values that the AtmosphereSnapshot constructor copies; SeasonOrbit
    /// and OrbitTerms may be null.
    /// </summary>
    internal sealed class SnapshotData
    {
        internal string BodyName; internal double Epoch, Depth, Radius, Molar, Gas, Space;
        internal double PressureSea, TempSea, Lapse, GasLapse, Anomaly, EccFraction, EccSpan, InverseScale, Mu;
        internal bool HasAir, UsePressure, PressureNormalized, UseTemp, TempNormalized;
        internal AtmosphereVector Axis, North, Spin, SunFromCenter, ZeroLongitude, EastLongitude, ColumnUp;
        internal FloatRotation Lag;
        internal HermiteCurve Pressure, Temperature, SunMult, LatBias, LatMult, AxialBias, AxialMult, EccBias;
        internal EllipticOrbit SeasonOrbit;
        internal OrbitTerm[] OrbitTerms;
    }

    internal sealed class OrbitTerm
    {
        internal readonly EllipticOrbit Orbit;
        internal readonly double Sign;
        internal readonly AtmosphereVector InitialPosition;
        /// <summary>
        /// The position at elapsed 0 is cached, so evaluation adds only the displacement since the
        /// snapshot epoch.
        /// </summary>
        internal OrbitTerm(EllipticOrbit orbit,double sign){Orbit=orbit;Sign=sign;InitialPosition=orbit.Position(0);}
    }

    /// <summary>
    /// Evaluator built from one SnapshotData; elapsed times are measured from EpochUT, where the
    /// captured sun direction and season values apply unchanged.
    /// </summary>
    public sealed class AtmosphereSnapshot
    {
        private readonly HermiteCurve pressure, temperature, sunMult, latBias, latMult, axialBias, axialMult, eccBias;
        private readonly double depth, radius, molar, gas, space, pressureSea, tempSea, lapse, gasLapse, anomaly, eccFraction, eccSpan, inverseScale, mu;
        private readonly bool hasAir, usePressure, pressureNormalized, useTemp, tempNormalized;
        private readonly AtmosphereVector axis, north, spin, sunFromCenter, zeroLongitude, eastLongitude, columnUp;
        private readonly double spinSpeed;
        private readonly FloatRotation lag;
        private readonly EllipticOrbit seasonOrbit;
        private readonly double seasonAnomaly0, seasonRadius0;
        private readonly OrbitTerm[] orbitTerms;
        public string BodyName {get;private set;} public double EpochUT {get;private set;} public double AtmosphereDepth {get{return depth;}}
        public double BodyRadius {get{return radius;}}
        public AtmosphereVector AngularVelocity {get{return spin;}}
        internal AtmosphereSnapshot(SnapshotData d){BodyName=d.BodyName;EpochUT=d.Epoch;depth=d.Depth;radius=d.Radius;molar=d.Molar;gas=d.Gas;space=d.Space;pressureSea=d.PressureSea;tempSea=d.TempSea;lapse=d.Lapse;gasLapse=d.GasLapse;anomaly=d.Anomaly;eccFraction=d.EccFraction;eccSpan=d.EccSpan;inverseScale=d.InverseScale;mu=d.Mu;hasAir=d.HasAir;usePressure=d.UsePressure;pressureNormalized=d.PressureNormalized;useTemp=d.UseTemp;tempNormalized=d.TempNormalized;axis=d.Axis;north=d.North;spin=d.Spin;spinSpeed=spin.Length;sunFromCenter=d.SunFromCenter;zeroLongitude=d.ZeroLongitude;eastLongitude=d.EastLongitude;columnUp=d.ColumnUp;lag=d.Lag;
            pressure=d.Pressure;temperature=d.Temperature;sunMult=d.SunMult;latBias=d.LatBias;latMult=d.LatMult;axialBias=d.AxialBias;axialMult=d.AxialMult;eccBias=d.EccBias;
            // The season orbit's true anomaly and radius at elapsed 0 become the baselines that
            // later season changes are measured from.
            seasonOrbit=d.SeasonOrbit; if (seasonOrbit!=null) { OrbitState seasonState=seasonOrbit.StateAt(0); seasonAnomaly0=seasonState.TrueAnomaly; seasonRadius0=seasonState.Radius; }
            // Shallow copy, so replacing entries in the caller's array has no effect here; null
            // becomes an empty array.
            orbitTerms=d.OrbitTerms==null?new OrbitTerm[0]:(OrbitTerm[])d.OrbitTerms.Clone();}

        public AtmosphereSample EvaluateGeographic(double latitude, double longitude, double altitude, double universalTime) {
            RequireFinite(latitude, "latitude"); RequireFinite(longitude, "longitude");
            if (latitude < -90 || latitude > 90) { throw new ArgumentOutOfRangeException("latitude"); }
            // Longitude may be any finite value and is reduced modulo 360. The direction is built
            // in the north/zero-longitude/east basis. Passing ut = EpochUT gives an elapsed time
            // of 0, with no rotation or orbital motion.
            double lat = latitude * Math.PI / 180.0, lon = (longitude % 360.0) * Math.PI / 180.0;
            AtmosphereVector dir = north*Math.Sin(lat) + (zeroLongitude*Math.Cos(lon)+eastLongitude*Math.Sin(lon))*Math.Cos(lat);
            return EvaluateRotatingUp(dir.Normalized, altitude, universalTime - EpochUT);
        }

        /// <summary>
        /// Takes a body-centered position and an elapsed time already relative to EpochUT; the
        /// altitude is the distance minus the body radius, and the origin throws because it has no
        /// direction.
        /// </summary>
        public AtmosphereSample EvaluatePosition(double x,double y,double z,double elapsedSeconds) {
            AtmosphereVector p = new AtmosphereVector(x,y,z); double r=p.Length;
            if (!AtmosphereVector.Finite(r) || r<=0) { throw new ArgumentException("Invalid body-centered position");}
            return EvaluateRotatingUp(p/r, r-radius, elapsedSeconds);
        }
        /// <summary>
        /// Always samples the captured columnUp direction at elapsed 0, so the column is the one
        /// fixed at capture.
        /// </summary>
        public AtmosphereSample EvaluateColumn(double altitude) { return EvaluateRotatingUp(columnUp,altitude,0); }
        public double ScaleHeightColumn(double altitude) { return ScaleHeight(altitude, EvaluateColumn(altitude).TemperatureK);}
        /// <summary>
        /// H = R·T·r²/(M·mu), which equals R·T/(M·g) with g = mu/r² at r = body radius + altitude.
        /// Returns 0 on an airless body, or when molar or mu is not positive, including NaN.
        /// </summary>
        public double ScaleHeight(double altitude, double temperatureK) { double r=radius+altitude; return !hasAir||!(molar>0)||!(mu>0)?0:gas*temperatureK*r*r/(molar*mu);}
        public double AltitudeForDensity(double density){
            RequireFinite(density,"density"); if(density<0) throw new ArgumentOutOfRangeException("density");
            // Zero density maps to the top of the atmosphere; any density at or above the surface
            // value maps to 0.
            if(!hasAir||density==0) return depth; if(density>=EvaluateColumn(0).Density) return 0.0;
            // Scans the column in 128 equal steps for sign changes of density minus target. The
            // top sample always has 0 density, so a positive target below the surface value
            // crosses at least once.
            double lo=0, hi=depth, prev=EvaluateColumn(0).Density-density, flo=prev; int crossings=0;
            for(int i=1;i<=128;i++){double a=depth*i/128.0,fa=EvaluateColumn(a).Density-density;
                if(prev>0&&fa<=0||prev<0&&fa>=0){crossings++;lo=depth*(i-1)/128.0;hi=a;flo=EvaluateColumn(lo).Density-density;}prev=fa;}
            // More than one crossing means density is not monotonic in this column, so no single
            // altitude answers the query.
            if(crossings!=1) throw new InvalidOperationException("Density does not have a unique altitude in this atmospheric column");
            // 48 halvings of a depth/128 bracket: for a depth of 70000 the 546.875 bracket shrinks
            // below 1e-11 before the midpoint is returned.
            for(int i=0;i<48;i++){double mid=.5*(lo+hi),fm=EvaluateColumn(mid).Density-density;
                if(flo>0&&fm>0||flo<0&&fm<0)lo=mid;else hi=mid;}
            return .5*(lo+hi);
        }
        private AtmosphereSample EvaluateRotatingUp(AtmosphereVector up, double h, double elapsed) {
            // up must be a unit vector; altitudes at or below the body centre are rejected.
            RequireFinite(h,"altitude");RequireFinite(elapsed,"elapsedSeconds"); if(h<=-radius) throw new ArgumentOutOfRangeException("altitude");
            // An airless body, or any altitude at or above the depth, returns all zeros rather
            // than throwing.
            if(!hasAir||h>=depth) return new AtmosphereSample(0,0,0,0);
            // The captured geometry is at the epoch, so up is turned forward by the spin over the
            // elapsed time, with the angle reduced modulo 2π.
            if(spinSpeed>0&&elapsed!=0) up=AtmosphereVector.Rotate(up,spin/spinSpeed,spinSpeed*elapsed%(Math.PI*2));
            AtmosphereVector relativeSun=sunFromCenter;OrbitState seasonState=new OrbitState();bool seasonReady=false;
            // Each orbit term shifts the sun by its displacement since the epoch, times its Sign
            // and inverseScale. The term whose orbit is the same object as seasonOrbit keeps its
            // full state, so the season step below need not solve Kepler's equation again.
            if(elapsed!=0){ foreach(OrbitTerm term in orbitTerms){if(term.Orbit==seasonOrbit){seasonState=term.Orbit.StateAt(elapsed);seasonReady=true;relativeSun+=(seasonState.Position-term.InitialPosition)*(term.Sign*inverseScale);}else{relativeSun+=(term.Orbit.Position(elapsed)-term.InitialPosition)*(term.Sign*inverseScale);}}}
            // Moves the sun vector's origin from the body centre to the sample point, in the same
            // scaled units; Normalized below throws if they coincide.
            AtmosphereVector localSun=relativeSun-up*((radius+h)*inverseScale);
            FloatVector sunDir=new FloatVector(localSun.Normalized),localUp=new FloatVector(up),axisLocal=new FloatVector(axis);
            double cosAxial=FloatVector.Dot(sunDir,axisLocal);
            double colatitude=AcosLikeNative(FloatVector.Dot(axisLocal,localUp));
            double boundAxial=AcosLikeNative(cosAxial);
            // These are the largest and smallest values (1 + cos angle)/2 can take for a point at
            // this colatitude turning about the axis. They use the colatitude before folding.
            double sunAxial=(1+Math.Cos(boundAxial-colatitude))*.5,sunAntiAxial=(1+Math.Cos(boundAxial+colatitude))*.5;
            // Folds colatitude so the latitude below runs 0 to 90 degrees in both hemispheres.
            if(colatitude>Math.PI/2)colatitude=Math.PI-colatitude;
            // Sun term for up after the lag rotation, in [0, 1].
            double lagged=(1+FloatVector.Dot(sunDir,lag.Apply(localUp)))*.5;
            double range=sunAxial-sunAntiAxial;double normalizedSun=lagged;
            // Rescales lagged so the daily extremes map to 0 and 1; for example sunAntiAxial 0.2,
            // sunAxial 0.8 and lagged 0.5 give 0.5. When the spread is 0.001 or less, because the
            // sun is near the pole or the point is near the axis, the midpoint of the extremes is
            // used instead.
            if(range>.001){normalizedSun=(lagged-sunAntiAxial)/range;if(Double.IsNaN(normalizedSun))normalizedSun=lagged>.5?1:0;}else normalizedSun=sunAntiAxial+range*.5;
            float latitude=(float)(Math.PI/2-colatitude)*Mathf.Rad2Deg;
            double seasonAnomaly=anomaly;double seasonEccFraction=eccFraction;
            // Adds the season orbit's change in true anomaly, and in radius divided by eccSpan,
            // since elapsed 0. A NaN eccentricity fraction stays NaN and later drops out of
            // latAdjust.
            if(seasonOrbit!=null&&elapsed!=0){ if(!seasonReady)seasonState=seasonOrbit.StateAt(elapsed);seasonAnomaly+=seasonState.TrueAnomaly-seasonAnomaly0;if(!Double.IsNaN(seasonEccFraction))seasonEccFraction+=(seasonState.Radius-seasonRadius0)/eccSpan;}
            // Season anomaly in degrees, wrapped into [0, 360); % can leave a negative remainder,
            // which one added 360 lifts.
            float longitude=((float)seasonAnomaly*Mathf.Rad2Deg+360f)%360f;if(longitude<0)longitude+=360f;
            // Sums four terms: the latitude bias, the latitude-scaled sun term, the
            // season-longitude bias scaled by a latitude factor, and the eccentricity bias.
            double latAdjust=latBias.Evaluate(latitude)+latMult.Evaluate(latitude)*normalizedSun+axialBias.Evaluate(longitude)*axialMult.Evaluate(latitude)+(Double.IsNaN(seasonEccFraction)?0f:eccBias.Evaluate((float)seasonEccFraction));
            // p is in kPa and is multiplied by 1000 for the result. Normalized curves take h/depth
            // and scale the clamped value by sea-level pressure, so pressureSea 100 and a curve
            // value 0.3 give 30. Otherwise the curve takes altitude directly, or the lapse-rate
            // formula applies.
            double p=usePressure?(pressureNormalized?(float)((float)pressureSea*Clamp01(pressure.Evaluate((float)(h/depth)))):pressure.Evaluate((float)h)):pressureSea*Math.Pow(1-lapse*h/tempSea,gasLapse);
            // Normalized temperature curves interpolate from the space temperature at 0 to the
            // sea-level temperature at 1.
            double t=useTemp?(tempNormalized?LerpTemperature(temperature.Evaluate((float)(h/depth))):temperature.Evaluate((float)h)):tempSea-lapse*h;
            t+=sunMult.Evaluate((float)h)*latAdjust;
            // Ideal-gas density ρ = P·M/(R·T) with P in Pa; non-positive pressure or temperature
            // gives 0 rather than a negative or infinite density.
            double rho=p<=0||t<=0?0:p*1000*molar/(gas*t);
            // Configurations that yield NaN, infinity or negative density throw instead of
            // returning a sample.
            if(!AtmosphereVector.Finite(p)||!AtmosphereVector.Finite(t)||!AtmosphereVector.Finite(rho)||rho<0) throw new InvalidOperationException("Atmosphere configuration produced invalid gas properties");
            return new AtmosphereSample(p*1000,t,rho,latAdjust);
        }
        /// <summary>
        /// Clamping first keeps curve overshoot within the space-to-sea-level range.
        /// </summary>
        private double LerpTemperature(double t){t=Clamp01(t);return (1-t)*space+t*tempSea;}
        private static double Clamp01(double x){return Math.Max(0,Math.Min(1,x));}
        // Out-of-range inputs map to PI below -1 and to 0 otherwise.
        private static double AcosLikeNative(double x){double y=Math.Acos(x);if(!Double.IsNaN(y))return y;return x<0?Math.PI:0;}
        internal static void RequireFinite(double x,string name){if(!AtmosphereVector.Finite(x))throw new ArgumentException(name+" must be finite");}
    }

    /// <summary>
    /// Created once as the game starts; stores the managed ID of the thread that runs Awake in a
    /// static field.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class AtmosphereMainThread : MonoBehaviour
    {
        internal static int ThreadId;
        public void Awake() {
            ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
    }
}
