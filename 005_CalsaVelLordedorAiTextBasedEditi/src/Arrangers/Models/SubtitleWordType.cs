/*
 * Kinds of entries in a subtitle word list: a Title opens a subtitle block and carries its times,
 * a Word is one spoken word of the block, and a Divider breaks the block into a second line.
 */
namespace CalsaVel.Lordedor.Ai.TextBasedEditing.Arrangers.Models
{
    public enum SubtitleWordType
    {
        Title,
        Word,
        Divider
    }
}
