/*
 * Exposes the atmosphere model to kOS scripts as the ATM addon. Snapshot suffixes wrap an
 * AtmosphereSnapshot in AtmosphereSnapshotValue. GETDENSITYAT, GETALTFORDENSITY and
 * GETSCALEHEIGHTAT capture a fresh snapshot on every call and query its fixed column. GETAT
 * samples one geographic point described by a lexicon. DENSITY, TEMPERATURE and PRESSURE read the
 * vessel's own values with no snapshot.
 */
using kOS.AddOns.ATMAddon;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Suffixed;
using kOS.Safe.Utilities;
using KOSAtmosphere;

namespace kOS.AddOns.ATMAddon
{
    [kOSAddon("ATM")]
    [KOSNomenclature("ATMAddon")]
    public sealed class Addon : kOS.Suffixed.Addon
    {
        public Addon(kOS.SharedObjects shared) : base(shared)
        {
            // Every call captures a new snapshot; nothing is cached on the addon.
            AddSuffix("SNAPSHOT", new NoArgsSuffix<AtmosphereSnapshotValue>(
                () => new AtmosphereSnapshotValue(AtmosphereCapture.Capture(shared.Vessel))));
            AddSuffix("SNAPSHOTBODY", new OneArgsSuffix<AtmosphereSnapshotValue, BodyTarget>(
                SnapshotBody));
            AddSuffix("GETAT", new OneArgsSuffix<Lexicon, Lexicon>(GetAt));
            // The argument is an altitude in the captured column.
            AddSuffix("GETDENSITYAT", new OneArgsSuffix<ScalarValue, ScalarValue>(
                h => ScalarValue.Create(AtmosphereCapture.Capture(
                    shared.Vessel).EvaluateColumn(h.GetDoubleValue()).Density)));
            AddSuffix("GETALTFORDENSITY", new OneArgsSuffix<ScalarValue, ScalarValue>(
                rho => ScalarValue.Create(AtmosphereCapture.Capture(
                    shared.Vessel).AltitudeForDensity(rho.GetDoubleValue()))));
            AddSuffix("GETSCALEHEIGHTAT", new OneArgsSuffix<ScalarValue, ScalarValue>(
                h => ScalarValue.Create(AtmosphereCapture.Capture(
                    shared.Vessel).ScaleHeightColumn(h.GetDoubleValue()))));

            // Cheap vessel samples.  No snapshot is needed for per-flight-frame data.
            AddSuffix("DENSITY", new Suffix<ScalarValue>(
                () => ScalarValue.Create(shared.Vessel.atmDensity)));
            AddSuffix("TEMPERATURE", new Suffix<ScalarValue>(
                () => ScalarValue.Create(shared.Vessel.atmosphericTemperature)));
            // Multiplying by 1000 turns the kPa reading into pascals, matching PressurePa in
            // snapshot samples.
            AddSuffix("PRESSURE", new Suffix<ScalarValue>(
                () => ScalarValue.Create(shared.Vessel.staticPressurekPa * 1000d)));
        }

        private AtmosphereSnapshotValue SnapshotBody(BodyTarget target)
        {
            return new AtmosphereSnapshotValue(AtmosphereCapture.Capture(target.Body));
        }

        private Lexicon GetAt(Lexicon args)
        {
            // An optional body entry must hold a BodyTarget; without one the vessel's main body is
            // used.
            Structure bodyValue;
            CelestialBody body = shared.Vessel.mainBody;
            if (args.TryGetValue(new StringValue("body"), out bodyValue)) {
                BodyTarget target = bodyValue as BodyTarget;
                if (target == null) {
                    throw new kOS.Safe.Exceptions.KOSException("body must be a kOS celestial body");
                }
                body = target.Body;
            }
            double latitude = AtmosphereSnapshotValue.Number(args, "latitude");
            double longitude = AtmosphereSnapshotValue.Number(args, "longitude");
            double altitude = AtmosphereSnapshotValue.Number(args, "altitude");
            AtmosphereSnapshot snapshot = AtmosphereCapture.Capture(body);
            // A missing ut defaults to the snapshot's own epoch, which samples with no elapsed
            // rotation or orbital motion.
            double ut = AtmosphereSnapshotValue.OptionalNumber(
                args, "ut", snapshot.EpochUT);
            return AtmosphereSnapshotValue.Sample(snapshot.EvaluateGeographic(
                latitude, longitude, altitude, ut));
        }

        public override BooleanValue Available()
        {
            return true;
        }
    }
}
