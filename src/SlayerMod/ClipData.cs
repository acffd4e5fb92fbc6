using System.Collections.Generic;

namespace SlayerMod {
    /// <summary>One animation: a timeline assembling shared poses, plus raw per-part frames to fall back on.</summary>
    public class ClipData {
        public string Name;
        public int[] TimelinePose;
        /// <summary>End frame of each timeline row.</summary>
        public int[] TimelineEnd;
        public Dictionary<string, float[]> PartPoses = new Dictionary<string, float[]>();
        /// <summary>
        /// The last cumulative end, so a clip with no timeline rows throws here.
        /// </summary>
        public int TotalFrames => TimelineEnd[TimelineEnd.Length - 1];
        /// <summary>Playback length at 60 fps.</summary>
        public float BaseDuration => TotalFrames / 60f;

        /// <summary>Which pose is active at this frame of the timeline.</summary>
        public int PoseAtFrame(float frame) {
            for (var row = 0; row < TimelineEnd.Length; row++)
                if (frame < TimelineEnd[row]) return TimelinePose[row];
            // Frames past the end hold the last pose instead of looping.
            return TimelinePose[TimelinePose.Length - 1];
        }

        /// <summary>The start frame of the first timeline row whose pose is at least the given one.</summary>
        public int FrameOfPose(int pose) {
            var start = 0;
            for (var row = 0; row < TimelinePose.Length; row++) {
                if (TimelinePose[row] >= pose) return start;
                start = TimelineEnd[row];
            }
            return start;
        }
    }
}
