namespace MemoryCard
{
    /// <summary>
    /// 高频35H天线+MEM_MT_M1卡。
    /// </summary>
    internal partial class URF_35H_MEM_MT_M1 : RwBase, ICardRW
    {
        /// <summary>
        /// 读取卡键盘密文数据输入。
        /// </summary>
        /// <param name="input">输入的明文内容。</param>
        /// <param name="length">输入长度。</param>
        /// <returns>成功为空，否则返回错误的提示信息。</returns>
        public string GetKeyboardInput(ref string input, int length)
        {
            return string.Empty;
        }
    }
}
