namespace MemoryCard
{
    /// <summary>
    /// SMARTCARD D3-U 读写器（M1卡，卡结构和设备接口与明华RF-35LT相同）
    /// </summary>
    internal class SmartCardD3_U_M1 : RW_X86_MW_RF35LT_M1
    {
    }
}
