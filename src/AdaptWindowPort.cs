using RocketWelder.SDK.Abstractions;

namespace EvraNix.Automation.ProgramModel;

/// <summary>The reserved port names one Adapt step's decision window runs on.</summary>
public static class AdaptWindowPort
{
    /// <summary>
    /// Every adapt port name starts with this text, so the walk, points and progress families below
    /// all begin with it too. Code that tells them apart by prefix alone has to test the longer
    /// prefixes first.
    /// </summary>
    public const string Prefix = "rw.run.adapt.";

    /// <summary>The step's own progress port, kept apart from the decision window.</summary>
    public const string ProgressPrefix = "rw.run.adapt.progress.";

    /// <summary>
    /// The notice kinds written under KeyKind. A reader compares them ordinally, so changing one of
    /// these strings breaks any reader built against the old value.
    /// </summary>
    public const string NoticeOpened = "opened";
    public const string NoticePoint = "point";
    public const string NoticeFit = "fit";
    public const string NoticeClosed = "closed";

    /// <summary>Every notice and review carries its kind. Reviews and notices share the queue,
    /// so a reader must classify before it decodes.</summary>
    public const string KeyKind = "kind";
    public const string KeyName = "name";
    public const string KeyFound = "found";
    public const string KeyDetail = "detail";
    public const string KeyPoints = "points";
    public const string KeyAnchors = "anchors";
    public const string KeyUnresolved = "unresolved";
    public const string KeyTaught = "taught";
    public const string KeyFit = "fit";
    public const string KeyShift = "shift";

    /// <summary>Each keyed anchor's lateral tool deviation, in point order — what the edit window's
    /// help overlay draws. Carried alongside the shift.</summary>
    public const string KeyAnchorMeasurements = "anchorMeasurements";
    public const string KeyAnchorCount = "anchorCount";

    /// <summary>How much the fit says the pod itself rotated, degrees.</summary>
    public const string KeyRotation = "rotation";

    /// <summary>How much of the correction the fit leaves unexplained, mm. Comes to the window
    /// with the fit.</summary>
    public const string KeyResidual = "residual";
    public const string KeyAccepted = "accepted";
    public const string KeyReason = "reason";

    /// <summary>The editor's verdict on the Height offset: <see cref="DepthReplayed"/> or
    /// <see cref="DepthWalked"/>.</summary>
    public const string KeyDepth = "depth";

    /// <summary>The Height offset applied on a ReplayDrift run's scans, in millimetres — an editor
    /// reply, carried to the driver by the open notice.</summary>
    public const string KeyHeightOffset = "heightOffsetMm";

    /// <summary>The fitted height plane's frame. Travels with the Height offset.</summary>
    public const string KeyHeightPlane = "heightPlaneFrame";

    /// <summary>
    /// The only two values KeyDepth takes. Any other text has no meaning defined here.
    /// </summary>
    public const string DepthReplayed = "replayed";
    public const string DepthWalked = "walked";

    /// <summary>The run's port name for one run — the run id is the per-run qualifier.</summary>
    public static string Name(RunId runId) => Prefix + runId.ToString();

    /// <summary>The step's progress queue for one run — the same per-run qualifier as the window.</summary>
    public static string ProgressName(RunId runId) => ProgressPrefix + runId.ToString();
}

/// <summary>The one-way run→editor port one run's active Walk streams to. Deliberately a family, not
/// the Adapt window, so the two need separate keys.</summary>
public static class AdaptWalkPort
{
    /// <summary>
    /// This begins with the Adapt window's Prefix. The height and plane prefixes in turn begin with
    /// this one, so a prefix match on the plain walk family also catches both overlays.
    /// </summary>
    public const string Prefix = "rw.run.adapt.walk.";

    /// <summary>That same window with the vertical overlay wired in — its own subscription.</summary>
    public const string HeightAwarePrefix = "rw.run.adapt.walk.height.";

    /// <summary>And its plane-aware counterpart — its own subscription again.</summary>
    public const string PlaneAwarePrefix = "rw.run.adapt.walk.plane.";

    /// <summary>
    /// Each name is the prefix followed by the run id's text, with no separator, because the prefix
    /// already ends in a dot.
    /// </summary>
    public static string Name(RunId runId) => Prefix + runId.ToString();
    public static string HeightAwareName(RunId runId) => HeightAwarePrefix + runId.ToString();
    public static string PlaneAwareName(RunId runId) => PlaneAwarePrefix + runId.ToString();
}

/// <summary>
/// The per-run points port. It uses the same run-id qualifier as the review window, so the same run
/// maps to both.
/// </summary>
public static class AdaptPointsPort
{
    public const string Prefix = "rw.run.adapt.points.";

    /// <summary>The run's port name for one run — the same per-run qualifier as the review queue.</summary>
    public static string Name(RunId runId) => Prefix + runId.ToString();
}

/// <summary>
/// Measured evidence the inspection stack records for the whole run.
/// </summary>
public static class RunRecordKeys
{
    /// <summary>
    /// Keys for the run's record. They are separate from the per-run port names, and they are not
    /// qualified by a run id.
    /// </summary>
    public const string Fits = "rw.run.fits";
    public const string AnchorMeasurements = "rw.run.anchorMeasurements";

    /// <summary>The fits a ReplayDrift window kept or corrected, as <c>Fits</c>' chronological mirror.
    /// A replayed fit rides this key and never <c>Fits</c>.</summary>
    public const string ReplayedFits = "rw.run.replayedFits";

    public const string KeptHeights = "rw.run.keptHeights";
    public const string ReplayedHeights = "rw.run.replayedHeights";
    public const string KeptPlanes = "rw.run.keptPlanes";
    public const string KeptAxes = "rw.run.keptAxes";

    /// <summary>The per-channel geometry one run supersedes — its own, or none. Never the loaded
    /// specification: the resolution of what the run uses rides the run's record only.</summary>
    public const string Geometry = "rw.run.geometry";

    /// <summary>A packed value tagged with the measurement marker defers to PointFit; otherwise any
    /// finite vector of at least four components with a non-zero entry counts. Null, short, all-zero
    /// or non-finite values answer false.</summary>
    public static bool IsMeasurement(double[] packed)
    {
        // The 1e9 marker in the first slot hands the value to PointFit. This check runs before the
        // generic rule, so a tagged vector is never judged by its component count.
        if (packed is { Length: > 0 } && packed[0] == PointFit.FormatMarker)
            return PointFit.IsMeasurement(packed);

        // An untagged vector needs at least four components. For example, {0,0,0,0} is false,
        // {0,0,1,0} is true and {1,NaN,0,0} is false.
        if (packed is not null && packed.Length >= 4)
        {
            var anyNonZero = false;
            foreach (var v in packed)
            {
                // Any NaN or infinity rejects the whole vector, even if a non-zero entry came
                // before it.
                if (double.IsNaN(v) || double.IsInfinity(v)) return false;
                if (v != 0) anyNonZero = true;
            }
            return anyNonZero;
        }

        return false;
    }
}
