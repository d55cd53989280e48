/*
 * Maps the configured reader-type string in SettingParam to an ICardRW implementation, building a
 * new instance on each call; only the first branch also looks at the card type. A reader type that
 * matches no branch yields null, so callers must check the result.
 */
using System;

namespace MemoryCard
{
    class RWFactory
    {
        internal static ICardRW GetCardRW(SettingParam sParam)
        {
            ICardRW crw = null;
            // The early branches compare the reader type exactly, while the branches from URF-35H
            // onward upper-case it first, so only those accept lower-case letters.
            if (sParam.RWType == "明华澳汉")
            {
                // The card type is compared upper-cased; any card type other than these two leaves
                // crw null.
                if (sParam.CardType.ToUpper() == "SLE4442")
                    crw = new RW_SLE4442();
                else if (sParam.CardType.ToUpper() == "SLE4428")
                    crw = new RW_SLE4428();
            }
            else if (sParam.RWType == "明华澳汉X3-U110LM")
            {
                crw = new X3_U110LM_M1();
            }
            else if (sParam.RWType == "明华RF-35LT")
            {
                crw = new RW_X86_MW_RF35LT_M1();
            }
            else if (sParam.RWType == "明华澳汉M1-U010")
            {
                crw = new RW_X86_MW_RF35LT_M1();
            }
            else if (sParam.RWType == "明华澳汉M3-U010")
            {
                crw = new RW_X86_MW_U010_M3();
            }
            else if (sParam.RWType == "明华澳汉SRD-U100")
            {
                crw = new RW_SRD_U100_SLE4442();
            }
            else if (sParam.RWType == "非接触IC卡(YLE-280)")
            {
                return new YLE_280();
            }
            else if (sParam.RWType == "T2收款机")
            {
                crw = new TBOX();
            }
            else if (sParam.RWType.ToUpper() == "URF-35H")
            {
                crw = new URF_35H_MEM_MT_M1();
            }
            else if (sParam.RWType.ToUpper() == "SMARTCARD D3-U")
            {
                crw = new SmartCardD3_U_M1();
            }
            else if (sParam.RWType.ToUpper() == "明华澳汉X3-U040NN")
            {
                crw = new X3_U040NN();
            }
            else if (sParam.RWType.ToUpper() == "龙飞RF-01")
            {
                crw = new LFlf_01_M1();
            }
            return crw;
        }
    }
}
