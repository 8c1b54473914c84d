/*
 * The module's string lookup: its keys live under "Text2Speech." in the host's string table.
 */
using CalsaVel.Lordedor;

namespace CalsaVel.Lordedor.Ai;

internal static class L
{
    public static string RZ(string id)
    {
        return Lordedor.LRZ("Text2Speech." + id, null);
    }
}
