namespace MemoryCard.SQLHelper_2012_11
{
    /// <summary>
    /// 系统参数表 t_sys_system 的一行
    /// </summary>
    internal class t_sys_system
    {
        /// <summary>
        /// 参数编号
        /// </summary>
        public string sys_var_id { get; set; }

        /// <summary>
        /// 参数名称
        /// </summary>
        public string sys_var_name { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string sys_var_value { get; set; }

        /// <summary>
        /// 是否已修改
        /// </summary>
        public string is_changed { get; set; }

        /// <summary>
        /// 参数说明
        /// </summary>
        public string sys_var_desc { get; set; }

        /// <summary>
        /// 版本标志
        /// </summary>
        public string sys_ver_flag { get; set; }

        /// <summary>
        /// 是否已初始化
        /// </summary>
        public string sys_inited { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string memo { get; set; }

        /// <summary>
        /// 分店编号
        /// </summary>
        public string branch_no { get; set; }

        /// <summary>
        /// 操作员号
        /// </summary>
        public string oper_id { get; set; }
    }
}
