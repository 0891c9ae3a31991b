/*
 * Lists the electronic-signature states a stored file can have, exposed to COM under a fixed GUID.
 * Unknown (-1) stands for a missing value and NotSigned is zero. Unrecognized (3) marks a state
 * that could not be determined, which is distinct from Unknown.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ERepository
{
    [Description("Definuje stav elektronického podpisu súboru.")]
    [Guid("DBA583AC-4B65-44B0-B7EB-D508DC2371EB")]
    [ComVisible(true)]
    public enum FileSignatureState
    {
        [Description("Stav elektronického podpisu súboru nie je známy. Zodpovedá stavu SignatureState = NULL.")]
        Unknown = -1,

        [Description("Súbor neobsahuje elektronický podpis.")]
        NotSigned = 0,

        [Description("Súbor obsahuje elektronický podpis bez timestampu.")]
        SignedWithoutTimestamp = 1,

        [Description("Súbor obsahuje elektronický podpis s timestampom.")]
        SignedWithTimestamp = 2,
        
        [Description("Stav elektronického podpisu súboru sa nepodarilo určiť.")]
        Unrecognized = 3,

    }
}
