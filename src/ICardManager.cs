/*
 * Declares two card-operation contracts with the same verbs: ICardManager is a COM-exposed
 * interface whose operations take and return strings, while ICardRW is the internal per-reader
 * contract that RW_SRD_U100_SLE4442 implements, passing read values through out parameters and
 * returning a status string.
 */
using System;
using System.Runtime.InteropServices;

namespace MemoryCard
{
    /// <summary>
    /// The fixed Guid and the DispId values identify the interface and each member to COM callers,
    /// so changing them breaks clients already bound to them.
    /// </summary>
    [Guid("84AAF363-A890-447B-BA88-7431450C0DDF")]
    /////接口定义。注意和实现类相同。
    public interface ICardManager
    {
        [DispId(1)]
        string Init(string productVer, string basePWD, string M1PWD, string agentid, string appDir);

        [DispId(2)]
        string Read(string type, string ringing);

        [DispId(3)]
        string Write(string cardId, string data, string type, string ringing);

        [DispId(4)]
        string MakCard(string ringing);

        [DispId(5)]
        string BlankOut(string cardId, string ringing);

        [DispId(6)]
        string Setting(string dir);

        [DispId(7)]
        string SetIcrwPass(string ringing);

        [DispId(8)]
        string GetKeyboardInput(ref string input, int length);
    }



    /// <summary>
    /// Each reader class implements this contract; its methods return "0" or a "失败#" message rather
    /// than throwing.
    /// </summary>
    internal interface ICardRW
    {

        string ReadVipNo(out string vipNo, string isRinging);

        string ReadVipAmt(out string vipAmt, string isRinging);

        string ReadVipPwd(out string vipPwd, string isRinging);

        string WriteVipNo(string vipNo, string isRinging);

        string WriteVipAmt(string vipNo, Decimal vipAmt, string isRinging);

        string WriteVipPwd(string vipNo, string vipPwd, string isRinging);

        string MakCard(string isRinging);

        string BlankOut(string vipNo, string isRinging);

        string SetIcrwPass(string isRinging);

        string GetKeyboardInput(ref string input, int length);

    }
}
