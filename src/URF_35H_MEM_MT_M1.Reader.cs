namespace MemoryCard
{
    /// <summary>
    /// 高频35H天线+MEM_MT_M1卡：卡的读写交给明华RF-35LT读写器完成。
    /// </summary>
    internal partial class URF_35H_MEM_MT_M1
    {
        private readonly RW_X86_MW_RF35LT_M1 _reader = new RW_X86_MW_RF35LT_M1();

        /// <summary>
        /// 初始化读写器
        /// </summary>
        /// <param name="pwdType">使用密码(0 前缀密码, 1 基础密码)</param>
        /// <returns>卡号</returns>
        internal override uint Init(int pwdType)
        {
            return _reader.Init(pwdType);
        }

        /// <summary>
        /// 读写器响铃
        /// </summary>
        /// <param name="time">响铃时长(MS)</param>
        internal override void Ringing(int time)
        {
            _reader.Ringing(time);
        }

        /// <summary>
        /// [读会员卡号]
        /// </summary>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            return _reader.ReadVipNo(out vipNo, isRinging);
        }

        /// <summary>
        /// [读会员卡余额]
        /// </summary>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            return _reader.ReadVipAmt(out vipAmt, isRinging);
        }

        /// <summary>
        /// [读会员密码]
        /// </summary>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            return _reader.ReadVipPwd(out vipPwd, isRinging);
        }

        /// <summary>
        /// [写会员卡号]
        /// </summary>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            return _reader.WriteVipNo(vipNo, isRinging);
        }

        /// <summary>
        /// [写会员余额]
        /// </summary>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            return _reader.WriteVipAmt(vipNo, vipAmt, isRinging);
        }

        /// <summary>
        /// [写会员卡密码]
        /// </summary>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            return _reader.WriteVipPwd(vipNo, vipPwd, isRinging);
        }

        /// <summary>
        /// [制作会员卡]
        /// </summary>
        public string MakCard(string isRinging)
        {
            return _reader.MakCard(isRinging);
        }

        /// <summary>
        /// [会员卡清空]
        /// </summary>
        public string BlankOut(string vipNo, string isRinging)
        {
            return _reader.BlankOut(vipNo, isRinging);
        }

        /// <summary>
        /// 写入系统密码前执行的操作（接口中的方法）
        /// </summary>
        public string SetIcrwPass(string isRinging)
        {
            return _reader.SetIcrwPass(isRinging);
        }
    }
}
