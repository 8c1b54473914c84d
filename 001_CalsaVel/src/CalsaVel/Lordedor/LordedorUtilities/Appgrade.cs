/*
 * The edition the running host ships as, as the host tells it.
 */
using CalsaVel.Lordedor;

namespace CalsaVel.Lordedor.LordedorUtilities
{
    public static class Appgrade
    {
        /// <summary>
        /// True when the host runs as the VMSPE edition, which lacks hourly and real-time backups.
        /// </summary>
        public static bool IsVMSPE()
        {
            return DomainManager.LordedorDomainManager.GetLordedor()?.AppGrade == AppGrade.VMSPE;
        }
    }
}
