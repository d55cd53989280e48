namespace MemoryCard
{
    /// <summary>
    /// Values are explicit so the numbers stay stable. Each *_branch value is its base value plus
    /// one.
    /// </summary>
    enum ProductVersion
    {
        zm9 = 0,          //当前销售系统
        zm9_branch = 1,   //当前销售系统供应商独立部署
        zm10 = 2,         //flash彩票销售系统
        zm10_branch = 3,  //zm10供应商独立部署
        balv3 = 4,        //体彩销售系统
        balv3_branch = 5, //体彩供应商独立部署
        fsv9 = 6,         //传统福彩销售系统
        fsv9_branch = 7,  //传统福彩销售系统供应商独立部署
        yytv3 = 8,        //网点型彩票销售系统 
        yytv3_branch = 9, //网点型彩票销售供应商独立部署
        bakev9 = 10,      //备销系统
        bakev9_branch = 11, //备销供应商
        sxposv8 = 12,  //陕西地区pos
        sxposv8_branch = 13
    }
}
