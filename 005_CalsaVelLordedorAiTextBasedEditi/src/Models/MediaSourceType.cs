/*
 * Which audio AudioRenderService renders for an event: the whole media file behind its active
 * take, or only the part the timeline event plays.
 */
namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Models
{
    public enum MediaSourceType
    {
        MediaFile,
        TimelineEvent
    }
}
