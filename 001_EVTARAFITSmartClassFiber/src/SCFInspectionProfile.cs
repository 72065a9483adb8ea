/*
 * Holds the settings for one inspection profile. A profile has identity fields, fiber and ferrule
 * diameters, sensitivity levels and scratch-search switches, plus one criteria object. That
 * criteria object holds overall limits and an ordered list of zones, and each zone sets the pass
 * limits for defects, scratches, dirt and chips. The types only store values and perform no
 * checks, so any range checking must be done by the code that fills or reads them.
 */
using System.Collections.Generic;

namespace EVTARA.FIT.SmartClassFiber {
    /// <summary>
    /// Aggregate root of a profile; all properties are plain get/set values except Criteria.
    /// </summary>
    public class SCFInspectionProfile {
        public SCFInspectionProfile() {
            // Criteria is created here and its setter is private, so it is never null after
            // construction; callers fill or change the existing instance in place.
            Criteria = new SCFInspectionCriteria();
        }

        public string Name { get; set; }
        public string FiberType { get; set; }
        public double CladdingDiameter { get; set; }
        public double CoreDiameter { get; set; }
        public double FerruleDiameter { get; set; }
        public double CladdingChipSensitivity { get; set; }
        public double CladdingDirtSensitivity { get; set; }
        public double FerruleDirtSensitivity { get; set; }
        public double ScratchSensitivity { get; set; }
        public bool FindScratches { get; set; }
        public bool FindDarkScratches { get; set; }
        public int MaximumNumScratches { get; set; }
        public bool EnableEndfaceDetection { get; set; }
        public SCFInspectionCriteria Criteria { get; private set; }
    }

    /// <summary>
    /// Overall pass limits for a profile, together with its zones.
    /// </summary>
    public class SCFInspectionCriteria {
        public SCFInspectionCriteria() {
            // Zones starts empty and cannot be replaced from outside, so callers add to or clear
            // this same list.
            Zones = new List<SCFInspectionZone>();
        }

        public double MaxCoreSaturationPercent { get; set; }
        public double MaxEpoxyRingGap { get; set; }
        /// <summary>
        /// The list keeps insertion order, and nothing stops zones from overlapping or being
        /// unsorted.
        /// </summary>
        public IList<SCFInspectionZone> Zones { get; private set; }
    }

    /// <summary>
    /// Limits for one annular area, bounded by InnerDiameter and OuterDiameter; each defect kind
    /// has its own minimum, maximum, summed and count limits.
    /// </summary>
    public class SCFInspectionZone {
        public string Name { get; set; }
        public double InnerDiameter { get; set; }
        public double OuterDiameter { get; set; }
        public int OuterDiameterColor { get; set; }
        public double MinimumDefectDiameter { get; set; }
        public double MaximumDefectDiameter { get; set; }
        public double MaximumDefectAreaSum { get; set; }
        public int MaximumNumDefectParticles { get; set; }
        public double MinimumScratchWidth { get; set; }
        public double MaximumScratchWidth { get; set; }
        public int MaximumNumScratches { get; set; }
        public double MinimumDirtDiameter { get; set; }
        public double MaximumDirtDiameter { get; set; }
        public double MaximumDirtDiameterSum { get; set; }
        public double MinimumDirtArea { get; set; }
        public double MaximumDirtArea { get; set; }
        public double MaximumDirtAreaSum { get; set; }
        public int MaximumNumDirtParticles { get; set; }
        public double MinimumChipDiameter { get; set; }
        public double MaximumChipDiameter { get; set; }
        public double MaximumChipDiameterSum { get; set; }
        public double MinimumChipRadialExtent { get; set; }
        public double MaximumChipRadialExtent { get; set; }
        public double MaximumChipRadialExtentSum { get; set; }
        public double MinimumChipArea { get; set; }
        public double MaximumChipArea { get; set; }
        public double MaximumChipAreaSum { get; set; }
        public int MaximumNumChipParticles { get; set; }
        /// <summary>
        /// The two exclusion diameters are read alongside this flag; they are not cleared or
        /// checked when it is false.
        /// </summary>
        public bool HasExclusionZone { get; set; }
        public double ExclusionZoneInnerDiameter { get; set; }
        public double ExclusionZoneOuterDiameter { get; set; }
    }
}
