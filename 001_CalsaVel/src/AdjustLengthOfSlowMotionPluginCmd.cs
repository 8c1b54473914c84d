/*
 * Resizes the video event picked near the edit cursor so its length matches the slow-motion effect
 * found on it or on its media. The constructor does all the work. It finds the event and looks up
 * the effect by plug-in ID, and if either is missing it shows a localized dialog and stops.
 * Otherwise it computes a new end inside one undo block. In time-range mode the length comes from
 * the effect's source frame range. In any other mode it comes from the buffer-point count or the
 * event length, divided by the slow-motion ratio.
 */
using CalsaVel.Lordedor;
using System;
using System.Linq;
using LordedorUtilities;

public class AdjustLengthOfSlowMotionPluginCmd {
    private Lordedor myLordedor;

    internal string fxName = "Lordedor Slow Motion";
    /// <summary>
    /// Effects are matched against this plug-in unique ID, not by display name.
    /// </summary>
    internal string fxId = "{Svfx:com.vegascreativesoftware:TimeWarp}";

    public AdjustLengthOfSlowMotionPluginCmd(Lordedor lordedor) {
        myLordedor = lordedor;
        // The cast yields null when the found event is not video, so an audio hit from the cursor
        // fallback also leads to the warning below.
        VideoEvent selectedEvent = FindFirstSelectedEventUnderCursor() as VideoEvent;

        if(selectedEvent == null) {
            string dialogInformation = Lordedor.LRZ("LordedorUtilities.SmartEdit.Warning.NoTrackSelected.Text");
            string dialogTitle = Lordedor.LRZ("LordedorUtilities.SmartEdit.Warning.NoTrackSelected.Title");
            CalsaVel.Lordedor.LordedorUtilities.InformationDialog.ShowDialogOk(dialogTitle, dialogInformation);
            return;
        }

        var mediaPool = myLordedor.Project.MediaPool[selectedEvent.ActiveTake.Media.KeyString];
        var videoBusEffects = mediaPool.Effects.Count > 0 ? mediaPool.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList() : null;
        Effect timeWarpFx = null;
        if(videoBusEffects != null) {
            timeWarpFx = videoBusEffects.Count > 0 ? videoBusEffects[0] : null;
        }

        // When the event itself carries a match, it takes precedence over a match on the media.
        var trackEffects = selectedEvent.Effects.Count > 0 ? selectedEvent.Effects.Where(x => x.PlugIn.UniqueID.Equals(fxId, StringComparison.CurrentCulture)).ToList() : null;
        if(trackEffects?.Count > 0) {
            timeWarpFx = trackEffects.Count > 0 ? trackEffects[0] : null;
        }

        if(timeWarpFx == null) {
            string dialogInformation = Lordedor.LRZ("LordedorUtilities.SlowMotion.Warning.NoSlowMotionFX.Text");
            string dialogTitle = Lordedor.LRZ("LordedorUtilities.SlowMotion.Warning.NoSlowMotionFX.Title");
            CalsaVel.Lordedor.LordedorUtilities.InformationDialog.ShowDialogOk(dialogTitle, dialogInformation);
            return;
        }

        // Groups the length change into a single undo step.
        using(new UndoBlock(myLordedor.Project, Lordedor.LRZ(
 "LordedorUtilities.SlowMotion.Undo.Text"))) {
            
            var slowMotionParameter = timeWarpFx.OFXEffect.FindParameterByName("Slow Motion Ratio") as OFXDoubleParameter;
            Timecode eventLength = null;
            if(slowMotionParameter != null) {

                var ofxComputationParam = timeWarpFx.OFXEffect.FindParameterByName("Computation") as OFXChoiceParameter;
                // True when the chosen value equals the choice with index 0.
                bool computationSetToTimeRange = ofxComputationParam.Value == (Array.Find(ofxComputationParam.Choices, x => x.Index == 0));

                double slowMotionLengthMS = 0;

                if(computationSetToTimeRange) {
                    //length by time
                    var offxOriginalClipRange = timeWarpFx.OFXEffect.FindParameterByName("Original Clip Range") as OFXDouble2DParameter;
                    double frameStart = offxOriginalClipRange.Value.X;
                    double frameEnd = offxOriginalClipRange.Value.Y;
                    // Counts inclusive source frames, for example start 10 and end 40 give 1 + 40
                    // - 10 = 31 frames, which at 30 fps is about 1033.3 ms.
                    double totalFrameCount = 1 + Math.Round(frameEnd - 0.25) - Math.Round(frameStart);
                    double frameRate = selectedEvent.Length.FrameRate;
                    Timecode oldTc = new Timecode((totalFrameCount / frameRate) * 1000);

                    if(slowMotionParameter.IsAnimated) {
                        double calcTCLengthS = 0;
                        double multip = 1;

                        for(int i = 0; i < selectedEvent.Length.FrameCount; i++) {
                            // Only the ratio of the last frame is kept in multip after the loop
                            // and is used below.
                            multip = slowMotionParameter.GetValueAtTime(Timecode.FromFrames(i));
                            calcTCLengthS += multip;
                        }
                        // Extra frames needed to cover the source frames left over, scaled by the
                        // last ratio. Example: 31 source frames over a 60-frame event whose ratios
                        // sum to 30, last ratio 0.5, gives floor(1 / 0.5) = 2, so 62 frames or
                        // about 2066.7 ms at 30 fps.
                        int floorL = (int)Math.Floor((totalFrameCount - calcTCLengthS) / multip);
                        slowMotionLengthMS = (selectedEvent.Length.FrameCount + floorL) / frameRate * 1000;
                    }
                    else {
                        // A constant ratio divides the source duration, so 1033.3 ms at ratio 0.5
                        // becomes about 2066.7 ms.
                        slowMotionLengthMS = oldTc.ToMilliseconds() / slowMotionParameter.Value;
                    }

                }
                else {
                    var eventLengthMS = getLengthFromEvent(timeWarpFx, selectedEvent);
                    if(slowMotionParameter.IsAnimated) {
                        for(int i = 0; i < selectedEvent.Length.FrameCount; i++) {
                            // Samples the ratio at every frame of the event.
                            slowMotionLengthMS += slowMotionParameter.GetValueAtTime(Timecode.FromFrames(i));
                        }
                        // Divides by the average of the sampled ratios.
                        slowMotionLengthMS = eventLengthMS.ToMilliseconds() / (slowMotionLengthMS / selectedEvent.Length.FrameCount);
                    }
                    else {
                        slowMotionLengthMS = eventLengthMS.ToMilliseconds() / slowMotionParameter.Value;
                    }
                }

                //set length based on slow motion ratio
                eventLength = new Timecode(slowMotionLengthMS);
            }
            selectedEvent.End = selectedEvent.Start + eventLength;
        }
    }

    /// <summary>
    /// Find length of slow motion media file
    /// </summary>
    /// <param name="fx"></param>
    /// <param name="selectedEvent"></param>
    /// <returns></returns>
    private Timecode getLengthFromEvent(Effect fx, VideoEvent selectedEvent) {

        if(fx != null) {

            var ofxParamBufferPoints = fx.OFXEffect.FindParameterByName("BufferPoints");
            if(ofxParamBufferPoints != null) {

                // The keyframe count is taken as a frame count.
                int numBufferPoints = ((OFXParameter<string, OFXCustomKeyframe>)ofxParamBufferPoints).Keyframes.Count;
                if(numBufferPoints > 0) {
                    double projFrameRate = selectedEvent.Length.FrameRate;

                    // For example, 60 buffer points at 30 fps give 2000 ms.
                    Timecode bufferPointTC = new Timecode((numBufferPoints / projFrameRate) * 1000);
                    return bufferPointTC;
                }
            }
        }
        // Falls back to the event's current length when there is no effect, no buffer-point
        // parameter or no keyframes.
        return selectedEvent.Length;
    }

    /// <summary>
    /// Find first selected event under cursor
    /// </summary>
    /// <returns>TrackEvent or null</returns>
    private TrackEvent FindFirstSelectedEventUnderCursor() {
        foreach(Track track in myLordedor.Project.Tracks) {
            // The first track that has any selected video event wins. Within that track, the event
            // whose start or end lies closest to the cursor comes first.
            var events = track.Events.Where(trackEvent => trackEvent.Selected == true && trackEvent.IsVideo());
            events = events.OrderBy(trackEvent =>
                Math.Min(Math.Abs((trackEvent.Start - myLordedor.Transport.CursorPosition).Nanos), Math.Abs((trackEvent.End - myLordedor.Transport.CursorPosition).Nanos)));
            if(events.Count() > 0) {
                return events.First();
            }
        }

        // Fallback when nothing is selected: the first event spanning the cursor on a track that
        // is unmuted or is video.
        foreach(Track track in myLordedor.Project.Tracks) {
            if(!track.Mute || track.IsVideo()) {
                foreach(TrackEvent trackEvent in track.Events) {
                    if(trackEvent.Start <=
 myLordedor.Transport.CursorPosition && trackEvent.End >= myLordedor.Transport.CursorPosition) {
                        return trackEvent;
                    }
                }
            }
        }

        return null;
    }
}
