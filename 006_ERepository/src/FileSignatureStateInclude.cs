/*
 * Bit flags that select which FileSignatureState values a file filter accepts, exposed to COM.
 * Each flag equals 1 << (state + 1): Unknown (-1) gives 1, NotSigned (0) gives 2, and so on up to
 * Unrecognized (3), which gives 16. Flags combine with |; for example, NotSigned |
 * SignedWithTimestamp = 10.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ERepository
{
    [Description("Definuje filter na stav elektronického podpisu súboru.")]
    [Guid("B9EABD80-B5BA-4F1D-A5B7-CD1548FC5059")]
    [ComVisible(true)]
    [Flags]
    public enum FileSignatureStateInclude
    {

        /// <summary>
        /// Any has no bits set, so HasFlag(Any) is true for every value; test for it with equality.
        /// </summary>
        [Description("Zahrnúť všetky súbory bez ohľadu na stav elektronického podpisu.")]
        Any = 0,

        [Description("Zahrnúť súbory, ktorých stav elektronického podpisu je neznámy. Zodpovedá stavu SignatureState = NULL.")]
        Unknown = 1,

        [Description("Zahrnúť súbory, ktoré neobsahujú elektronický podpis.")]
        NotSigned = 2,

        [Description("Zahrnúť súbory, ktoré obsahujú elektronický podpis bez timestampu.")]
        SignedWithoutTimestamp = 4,

        [Description("Zahrnúť súbory, ktoré obsahujú elektronický podpis s timestampom.")]
        SignedWithTimestamp = 8,
        
        [Description("Zahrnúť súbory, ktorých stav elektronického podpisu sa nepodarilo určiť.")]
        Unrecognized = 16,
    }
}
