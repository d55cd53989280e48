namespace MemoryCard
{
    /// <summary>
    /// 读写器基础类
    /// </summary>
    internal abstract class RwBase
    {
        /// <summary>
        /// 初始化读写器
        /// </summary>
        /// <param name="pwdType">使用密码(0 前缀密码, 1 基础密码)</param>
        /// <returns>卡号</returns>
        internal abstract uint Init(int pwdType);

        /// <summary>
        /// 读写器响铃
        /// </summary>
        /// <param name="time">响铃时长</param>
        internal abstract void Ringing(int time);
    }
}
