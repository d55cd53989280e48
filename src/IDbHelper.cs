using System.Collections.Generic;
using System.Data.SqlClient;
using MemoryCard.SQLHelper_2012_11;

namespace MemoryCard
{
    /// <summary>
    /// Parameter storage for two families of settings, prefixed S_ and B_ as they stand. Each
    /// family has a load and a save method for the local store and for the server database. Loads
    /// take the wanted keys and return key/value pairs. Saves report success as a bool.
    /// S_SaveParamToServerDb alone takes t_sys_system rows rather than a dictionary.
    /// </summary>
    internal interface IDbHelper
    {
        /// <summary>
        /// 读取本地销售系统参数
        /// </summary>
        /// <returns></returns>
        Dictionary<string, string> S_LoadParamFromLocalFile(Dictionary<string, string> posParamList);

        /// <summary>
        /// 读取服务器数据库的POS参数
        /// </summary>
        /// <returns></returns>
        Dictionary<string, string> S_LoadParamFromServerDb(List<string> posParamList);

        /// <summary>
        /// 存储POS端的系统参数到本地POS配置文件中
        /// </summary>
        /// <param name="paramData"></param>
        /// <returns></returns>
        bool S_SaveParamToLocalFlie(Dictionary<string, string> paramData);

        /// <summary>
        /// 保存POS端系统参数到后台数据库
        /// </summary>
        /// <param name="paramData"></param>
        /// <returns></returns>
        bool S_SaveParamToServerDb(List<t_sys_system> paramData);

        /// <summary>
        /// 读取本地终端参数
        /// </summary>
        /// <param name="posParamList"></param>
        /// <returns></returns>
        Dictionary<string, string> B_LoadParamFromLocalDb(List<string> posParamList, List<string> commParamList);

        /// <summary>
        /// 读取后台终端参数
        /// </summary>
        /// <param name="posParamList"></param>
        /// <returns></returns>
        Dictionary<string, string> B_LoadParamFromServerDb(List<string> posParamList, List<string> commParamList);

        /// <summary>
        /// 保存参数到终端
        /// </summary>
        /// <param name="paramData"></param>
        /// <returns></returns>
        bool B_SaveParamToLocalDb(Dictionary<string, string> paramData);

        /// <summary>
        /// 保存参数到服务器
        /// </summary>
        /// <param name="paramData"></param>
        /// <returns></returns>
        bool B_SaveParamToServerDb(Dictionary<string, string> paramData);
    }
}
