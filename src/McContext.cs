/*
 * Holds the one shared set of card-reader settings and fills or saves it from one of several
 * stores. The database load and save entry points look at the product version's enum name. A name
 * containing "_branch" goes to the branch routines and any other name goes to the HQ routines, and
 * each of those picks SXPOSV8_DbHelper or ZM9_DbHelper from the exact version. LoadParamsFromLocal
 * instead reads the reader settings and passwords from an INI file. SaveParamsToLocal writes the
 * reader settings back to an INI path the caller gives. Every loader writes into the SettingParam
 * held in SParam, and TBOX later reads its port, baud rate and keys from that same object.
 */
using System;
using System.Collections.Generic;
using MemoryCard.SQLHelper_2012_11;

namespace MemoryCard
{
    /// <summary>
    /// 读取卡的环境参数（从读写器端口到当前卡的读写器类型，全局唯一）
    /// </summary>
    class McContext
    {
        /// <summary>
        /// 卡的环境参数
        /// </summary>
        internal SettingParam SParam
        {
            // Plain get and set of the shared settings. Assigning a new object changes what every
            // TBOX reads on its next Init, since TBOX reads SParam again each time.
            get { return _settingParam; }
            set { _settingParam = value; }
        }
        /// <summary>
        /// Starts null. Until a SettingParam is assigned through SParam, LoadParamsFromDb returns
        /// false and LoadParamsFromLocal skips its work. SaveParamsToDb and the private branch and
        /// HQ routines read this field without a null check, so it must be set before any of them
        /// run.
        /// </summary>
        private SettingParam _settingParam = null;
        /// <summary>
        /// 应用程序目录
        /// </summary>
        internal string appDir = string.Empty;
        /// <summary>
        /// Held for callers through CurrentCardRW; nothing in this class creates or uses the reader
        /// itself.
        /// </summary>
        private ICardRW _currentCardRW = null;
        /// <summary>
        /// Private, so the only instance is the one kept in _mcContext.
        /// </summary>
        private McContext()
        {
        }
        private static McContext _mcContext = new McContext();
        /// <summary>
        /// Returns the shared instance and recreates it only if the field is null. The field is
        /// initialised when the class is first used, so every caller, including each TBOX, gets the
        /// same object and the same SParam and appDir.
        /// </summary>
        internal static McContext GetMcContext()
        {
            if (_mcContext == null)
            {
                _mcContext = new McContext();
            }
            return _mcContext;
        }
        /// <summary>
        /// 需要登录数据库才可以用
        /// </summary>
        internal bool LoadParamsFromDb()
        {
            bool ret = false;
            if (_settingParam != null)
            {
                // The branch or HQ choice rests on the enum member's name, not its value. A member
                // named sxposv8_branch contains "_branch" and goes to BranchLoadParamsFromDb,
                // while sxposv8 goes to HQLoadParams. A ProductVersion member counts as a branch
                // version only if its name contains that text.
                if (Enum.GetName(typeof(ProductVersion), _settingParam.ProductVer).IndexOf("_branch") > -1)
                {
                    ret = BranchLoadParamsFromDb();
                }
                else
                {
                    ret = HQLoadParams();
                }
            }
            return ret;
        }
        /// <summary>
        /// 从本地文件加载参数
        /// </summary>
        internal bool LoadParamsFromLocal(string basePWD, string M1PWD,string agentid)
        {
            // Starts true, so the result is false only when something in the try block throws, for
            // example a bad baud value. Fields set before the throw keep their new values.
            bool ret = true;
            if (_settingParam != null)
            {
                try
                {
                    //读写器类型
                    string rwType = string.Empty;
                    //串口
                    string com = string.Empty;
                    //串口波特率
                    string baud = string.Empty;
                    //卡类型
                    string cardType = string.Empty;
                    string iniPath = string.Empty;
                    // The INI file is taken from appDir when it has been set. Otherwise it comes
                    // from the process's current directory, which can differ from the startup
                    // folder TBOX uses for its exchange file.
                    if (appDir.Length > 0)
                    {
                        iniPath = appDir + "\\" + IniFile.FileName;
                    }
                    else
                    {
                        iniPath = Environment.CurrentDirectory + "\\" + IniFile.FileName;
                    }
                    // Each key is read with an empty string as the default, and the checks below
                    // treat an empty result as not configured.
                    rwType = IniFile.GetLocalSysParam("ICCard", "vip_viptype", "", iniPath);
                    // The name stored in SParam can differ from the one in the INI file:
                    // "明泰MRF-35" is stored as "明华RF-35LT" and "天宝TBOX" as "T2收款机". A later
                    // SaveParamsToLocal of these settings therefore writes the replaced name, not
                    // the one read.
                    if (rwType == "明泰MRF-35")
                        rwType = "明华RF-35LT";//修改为此处写预结算的标准方式
                    else if(rwType=="天宝TBOX")//解决读金卡
                        rwType = "T2收款机";

                    com = IniFile.GetLocalSysParam("ICCard", "vip_com", "", iniPath);
                    baud = IniFile.GetLocalSysParam("ICCard", "vip_baud", "", iniPath);
                    cardType = IniFile.GetLocalSysParam("ICCard", "pos_sav_ictype", "", iniPath);

                    // An empty reader type becomes "NONE", while port and card type are copied
                    // even when empty.
                    if (rwType.Length > 0)
                    {
                        _settingParam.RWType = rwType;
                    }
                    else
                    {
                        _settingParam.RWType = "NONE";
                    }
                    _settingParam.RWPort = com;
                    // With no baud entry, RWBaudRate keeps its previous value. Text that is not a
                    // number from 0 to 65535 makes Convert.ToUInt16 throw. The catch then returns
                    // false, with reader type and port already updated but card type and passwords
                    // not.
                    if (baud.Length > 0)
                    {
                        _settingParam.RWBaudRate = Convert.ToUInt16(baud);
                    }
                    _settingParam.CardType = cardType;

                    // A password is used only when it is exactly six characters; any other length
                    // leaves BaseRwPass as it was. Each character becomes one byte by a plain
                    // cast, so "123456" gives 0x31 0x32 0x33 0x34 0x35 0x36, and the 0xFF fill is
                    // fully overwritten.
                    if (basePWD.Length == 6)
                    {
                        byte[] baseRwPass = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                        char[] basePwdArry = basePWD.ToCharArray();
                        for (int i = 0; i < basePwdArry.Length && i < 6; i++)
                        {
                            baseRwPass[i] = (byte)basePwdArry[i];
                        }
                        _settingParam.BaseRwPass = baseRwPass;
                    }

                    // M1PWD follows the same six-character rule and byte conversion, filling
                    // RwPass instead.
                    if (M1PWD.Length == 6)
                    {
                        byte[] rwPass = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                        char[] M1PwdArry = M1PWD.ToCharArray();
                        for (int i = 0; i < M1PwdArry.Length && i < 6; i++)
                        {
                            rwPass[i] = (byte)M1PwdArry[i];
                        }
                        _settingParam.RwPass = rwPass;
                    }

                    // agentid is stored exactly as given, with no length check.
                    _settingParam.SLE4442RwPass = agentid;
                }
                catch (Exception)
                {
                    ret = false;
                }
            }
            return ret;
        }
        internal ICardRW CurrentCardRW
        {
            get { return _currentCardRW; }
            set { _currentCardRW = value; }
        }
        /// <summary>
        /// 自动分支加载本地和远程数据库中的参数
        /// </summary>
        private bool BranchLoadParamsFromDb()
        {
            bool ret = false;
            try
            {
                //从本地文件加载 
                List<string> fileNameList = new List<string>();
                // The four reader_* names are looked up in the local store, and the second list
                // holds database parameter names. The lookups below expect one dictionary holding
                // both sets under these same names.
                fileNameList.Add("reader_vip_viptype");
                fileNameList.Add("reader_vip_com");
                fileNameList.Add("reader_vip_baud");
                fileNameList.Add("reader_sav_ictype");
                //从数据库加载
                List<string> paramNameList = new List<string>();
                paramNameList.Add("M1");
                paramNameList.Add("item_desc_update");
                paramNameList.Add("agentid");
                IDbHelper dbHelper = null;
                // Only sxposv8_branch uses SXPOSV8_DbHelper; every other branch version falls back
                // to ZM9_DbHelper. BranchSaveParamsToDb makes the same choice, so load and save
                // use the same helper.
                if (_settingParam.ProductVer == ProductVersion.sxposv8_branch)
                {
                    dbHelper = new SXPOSV8_DbHelper();
                }
                else
                {
                    dbHelper = new ZM9_DbHelper();
                }
                Dictionary<string, string> retDict = null;
                try
                {
                    // A failure in the local read is logged and treated like an empty result, so
                    // the server read below still runs.
                    retDict = dbHelper.B_LoadParamFromLocalDb(fileNameList, paramNameList);
                }
                catch (Exception exLocal)
                {
                    LogWriter.WriteErrLog(exLocal);
                }
                // The server is asked only when the local read gave nothing. A non-empty local
                // result is used alone even if some keys are missing from it. An exception from
                // the server call is not caught here and reaches the outer catch, giving false.
                if (retDict == null || retDict.Count < 1)
                {
                    retDict = dbHelper.B_LoadParamFromServerDb(fileNameList, paramNameList);
                }
                if (retDict != null && retDict.Count > 0)
                {
                    string strValue = string.Empty;
                    // Each key is applied only when present, so absent keys leave the value SParam
                    // already had.
                    if (retDict.TryGetValue("reader_vip_viptype", out strValue))
                    {
                        _settingParam.RWType = strValue;
                    }
                    if (retDict.TryGetValue("reader_vip_com", out strValue))
                    {
                        _settingParam.RWPort = strValue;
                    }
                    if (retDict.TryGetValue("reader_vip_baud", out strValue))
                    {
                        // An unparsable value keeps the 9600 default.
                        _settingParam.RWBaudRate = StringHelper.TryToUShort(strValue, 9600);
                    }
                    if (retDict.TryGetValue("reader_sav_ictype", out strValue))
                    {
                        _settingParam.CardType = strValue;
                    }
                    // Unlike LoadParamsFromLocal, no exact length is required here. An empty M1 is
                    // skipped, a longer one keeps its first six characters, and a shorter one
                    // leaves the rest 0xFF. For example, "1234" gives 0x31 0x32 0x33 0x34 0xFF
                    // 0xFF.
                    if (retDict.TryGetValue("M1", out strValue) && !string.IsNullOrEmpty(strValue))
                    {
                        _settingParam.RwPass = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                        char[] PwdArry = strValue.ToCharArray();
                        for (int i = 0; i < PwdArry.Length && i < 6; i++)
                        {
                            _settingParam.RwPass[i] = (byte)PwdArry[i];
                        }

                    }

                    if (retDict.TryGetValue("agentid", out strValue))
                    {
                        _settingParam.SLE4442RwPass = strValue;
                    }
                    if (retDict.TryGetValue("item_desc_update", out strValue) && !string.IsNullOrEmpty(strValue))
                    {
                        // The item_desc_update value is decrypted first. Only a six-character
                        // result replaces BaseRwPass; any other length leaves it as it was.
                        strValue = StringHelper.Decrypt(strValue);
                        if (strValue.Length == 6)
                        {
                            _settingParam.BaseRwPass = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                            char[] basePwdArry = strValue.ToCharArray();
                            for (int i = 0; i < basePwdArry.Length && i < 6; i++)
                            {
                                _settingParam.BaseRwPass[i] = (byte)basePwdArry[i];
                            }
                        }
                    }
                }                
                // True even when neither store returned anything; false only when an exception
                // reached the outer catch.
                ret = true;
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog(ex);
            }
            return ret;
        }
        /// <summary>
        /// 总部加载本地和远程数据库中的参数
        /// </summary>
        private bool HQLoadParams()
        {
            bool ret = false;
            try
            {
                IDbHelper dbHelper = null;
                // The helper choice tests for sxposv8 exactly, so every other HQ version uses
                // ZM9_DbHelper; HQSaveParams makes the same choice.
                if (_settingParam.ProductVer == ProductVersion.sxposv8)
                {
                    dbHelper = new SXPOSV8_DbHelper();
                }
                else
                {
                    dbHelper = new ZM9_DbHelper();
                }
                //从本地文件
                Dictionary<string, string> fileNameDict = new Dictionary<string, string>();
                // Each key goes in with a value ("NONE", "NONE", "9600"), and the dictionary is
                // then replaced by whatever S_LoadParamFromLocalFile returns. A null or empty
                // result leaves RWType, RWPort and RWBaudRate untouched.
                fileNameDict.Add("vip_viptype", "NONE");
                fileNameDict.Add("vip_com", "NONE");
                fileNameDict.Add("vip_baud", "9600");
                fileNameDict = dbHelper.S_LoadParamFromLocalFile(fileNameDict);
                if (fileNameDict != null && fileNameDict.Count > 0)
                {
                    string strValue = string.Empty;
                    if (fileNameDict.TryGetValue("vip_viptype", out strValue))
                    {
                        _settingParam.RWType = strValue;
                    }
                    if (fileNameDict.TryGetValue("vip_com", out strValue))
                    {
                        _settingParam.RWPort = strValue;
                    }
                    if (fileNameDict.TryGetValue("vip_baud", out strValue))
                    {
                        // A failed parse keeps the 9600 default, just as on the branch path.
                        _settingParam.RWBaudRate = StringHelper.TryToUShort(strValue, 9600);
                    }
                }
                //从数据库
                List<string> paramNameList = new List<string>();
                // On the HQ path only the reader settings come from the file. Card types, the card
                // header and footer, the pos_sav_ictype card type, M1, item_desc_update and
                // agentid all come from the server.
                paramNameList.Add("pos_vip_card_type");
                paramNameList.Add("pos_sav_card_type");
                paramNameList.Add("pos_vipcard_header");
                paramNameList.Add("pos_vipcard_footer");
                paramNameList.Add("pos_sav_ictype");
                paramNameList.Add("M1");
                paramNameList.Add("item_desc_update");
                paramNameList.Add("agentid");
                Dictionary<string, string> retDict = null;
                retDict = dbHelper.S_LoadParamFromServerDb(paramNameList);
                if (retDict.Count > 0)
                {
                    string strValue = string.Empty;

                    if (retDict.TryGetValue("pos_vip_card_type", out strValue))
                    {
                        _settingParam.pos_vip_card_type = strValue;
                    }
                    if (retDict.TryGetValue("pos_sav_card_type", out strValue))
                    {
                        _settingParam.pos_sav_card_type = strValue;
                    }
                    if (retDict.TryGetValue("pos_vipcard_header", out strValue))
                    {
                        _settingParam.pos_vipcard_header = strValue;
                    }
                    if (retDict.TryGetValue("pos_vipcard_footer", out strValue))
                    {
                        _settingParam.pos_vipcard_footer = strValue;
                    }
                    if (retDict.TryGetValue("pos_sav_ictype", out strValue))
                    {
                        _settingParam.CardType = strValue;
                    }

                    if (retDict.TryGetValue("M1", out strValue))                    
                    {
                        // The M1 text is kept in SParam.M1 even when empty, because HQSaveParams
                        // checks that stored text to decide whether to send M1. A non-empty value
                        // also fills RwPass under the same rule as on the branch path.
                        _settingParam.M1 = strValue;
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            _settingParam.RwPass = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                            char[] PwdArry = strValue.ToCharArray();
                            for (int i = 0; i < PwdArry.Length && i < 6; i++)
                            {
                                _settingParam.RwPass[i] = (byte)PwdArry[i];
                            }
                        }
                    }
                    
                    if (retDict.TryGetValue("agentid", out strValue))
                    {
                        _settingParam.SLE4442RwPass = strValue;
                    }
                    if (retDict.TryGetValue("item_desc_update", out strValue) && !string.IsNullOrEmpty(strValue))
                    {
                        // Decrypted and applied under the same six-character rule as on the branch
                        // path.
                        strValue = StringHelper.Decrypt(strValue);
                        if (strValue.Length == 6)
                        {
                            _settingParam.BaseRwPass = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                            char[] basePwdArry = strValue.ToCharArray();
                            for (int i = 0; i < basePwdArry.Length && i < 6; i++)
                            {
                                _settingParam.BaseRwPass[i] = (byte)basePwdArry[i];
                            }
                        }
                    }
                }
                ret = true;
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog(ex);
            }
            return ret;
        }

        /// <summary>
        /// 保存参数 需要登录数据库才可以用
        /// </summary>
        /// <param name="sParam"></param>
        /// <returns>0成功</returns>
        internal int SaveParamsToDb(SettingParam sParam)
        {
            // Stays -2 only when sParam is null. Otherwise the chosen saver returns flags added
            // together: 0 when everything was saved, 1 if the local save failed, 2 if the server
            // save failed, 3 if both failed.
            int ret = -2;
            if (sParam != null)
            {
                // The branch or HQ choice, and in the savers the helper, come from the stored
                // _settingParam rather than from sParam. SParam must therefore already hold the
                // product version.
                if (Enum.GetName(typeof(ProductVersion), _settingParam.ProductVer).IndexOf("_branch") > -1)
                {
                    ret = BranchSaveParamsToDb(sParam);
                }
                else
                {
                    ret = HQSaveParams(sParam);
                }
            }
            return ret;
        }
        /// <summary>
        /// 保存参数到本地文件
        /// </summary>
        /// <param name="sParam"></param>
        /// <param name="filePath"></param>
        internal int SaveParamsToLocal(SettingParam sParam,string filePath)
        {
            int ret = 1;
            if (sParam != null)
            {
                // Writes the four INI keys that LoadParamsFromLocal reads, to a path the caller
                // chooses rather than one derived from appDir. The baud rate is written as decimal
                // text, for example 9600 as "9600".
                IniFile.SetLocalSysParam("ICCard", "vip_viptype", sParam.RWType, filePath);
                IniFile.SetLocalSysParam("ICCard", "vip_com", sParam.RWPort, filePath);
                IniFile.SetLocalSysParam("ICCard", "vip_baud", sParam.RWBaudRate.ToString(), filePath);
                IniFile.SetLocalSysParam("ICCard", "pos_sav_ictype", sParam.CardType, filePath);
            }
            return ret;
        }

        /// <summary>
        /// 分支保存参数
        /// </summary>
        /// <param name="sParam"></param>
        private int BranchSaveParamsToDb(SettingParam sParam)
        {
            // Failures add flags: 1 for the local store and 2 for the server, so 3 means both
            // failed.
            int ret = 0;
            //保存到本地文件
            Dictionary<string, string> fileNameDict = new Dictionary<string, string>();
            // Only the four reader_* values are saved on the branch path. The passwords and
            // agentid that BranchLoadParamsFromDb reads are not written back.
            fileNameDict.Add("reader_vip_viptype", sParam.RWType);
            fileNameDict.Add("reader_vip_com", sParam.RWPort);
            fileNameDict.Add("reader_vip_baud", sParam.RWBaudRate.ToString());
            fileNameDict.Add("reader_sav_ictype", sParam.CardType);
            IDbHelper dbHelper = null;
            if (_settingParam.ProductVer == ProductVersion.sxposv8_branch)
            {
                dbHelper = new SXPOSV8_DbHelper();
            }
            else
            {
                dbHelper = new ZM9_DbHelper();
            }
            if (!dbHelper.B_SaveParamToLocalDb(fileNameDict))
            {
                ret += 1;
            }
            // The server save runs even when the local save failed, so each store is tried once.
            if (!dbHelper.B_SaveParamToServerDb(fileNameDict))
            {
                ret += 2;
            }
            return ret;
        }
        /// <summary>
        /// 总部保存参数
        /// </summary>
        /// <param name="sParam"></param>
        private int HQSaveParams(SettingParam sParam)
        {
            int ret = 0;
            IDbHelper dbHelper = null;
            if (_settingParam.ProductVer == ProductVersion.sxposv8)
            {
                dbHelper = new SXPOSV8_DbHelper();
            }
            else
            {
                dbHelper = new ZM9_DbHelper();
            }
            //保存到本地文件
            Dictionary<string, string> fileNameDict = new Dictionary<string, string>();
            // The local file gets the three keys HQLoadParams reads back from it. The card type
            // goes to the server in the list below instead.
            fileNameDict.Add("vip_viptype", sParam.RWType);
            fileNameDict.Add("vip_com", sParam.RWPort);
            fileNameDict.Add("vip_baud", sParam.RWBaudRate.ToString());
            if (!dbHelper.S_SaveParamToLocalFlie(fileNameDict))
            {
                ret += 1;
            }
            //保存到数据库
            List<t_sys_system> tbList = new List<t_sys_system>();
            // Each row is keyed by sys_var_id and holds the new value from sParam. It takes
            // BranchNo and OperId from the stored _settingParam, not from sParam.
            t_sys_system tb = new t_sys_system();
            tb.sys_var_id = "pos_vip_card_type";
            tb.sys_var_name = "";
            tb.sys_var_value = sParam.pos_vip_card_type;
            tb.is_changed = "否";
            tb.sys_var_desc = "";
            tb.sys_ver_flag = "";
            tb.sys_inited = "";
            tb.memo = "";
            tb.branch_no = _settingParam.BranchNo;
            tb.oper_id = _settingParam.OperId;            
            tbList.Add(tb);

            tb = new t_sys_system();
            tb.sys_var_id = "pos_sav_card_type";
            tb.sys_var_name = "系统变量pos_sav_card_type";
            tb.sys_var_value = sParam.pos_sav_card_type;
            tb.is_changed = "否";
            tb.sys_var_desc = "";
            tb.sys_ver_flag = "1";
            tb.sys_inited = "";
            tb.memo = "";
            tb.branch_no = _settingParam.BranchNo;
            tb.oper_id = _settingParam.OperId;            
            tbList.Add(tb);

            tb = new t_sys_system();
            tb.sys_var_id = "pos_vipcard_header";
            tb.sys_var_name = "";
            tb.sys_var_value = sParam.pos_vipcard_header;
            tb.is_changed = "否";
            tb.sys_var_desc = "";
            tb.sys_ver_flag = "";
            tb.sys_inited = "";
            tb.memo = "";
            tb.branch_no = _settingParam.BranchNo;
            tb.oper_id = _settingParam.OperId; 
            tbList.Add(tb);

            tb = new t_sys_system();
            tb.sys_var_id = "pos_vipcard_footer";
            tb.sys_var_name = "";
            tb.sys_var_value = sParam.pos_vipcard_footer;
            tb.is_changed = "否";
            tb.sys_var_desc = "";
            tb.sys_ver_flag = "";
            tb.sys_inited = "";
            tb.memo = "";
            tb.branch_no = _settingParam.BranchNo;
            tb.oper_id = _settingParam.OperId; 
            tbList.Add(tb);

            tb = new t_sys_system();
            tb.sys_var_id = "pos_sav_ictype";
            tb.sys_var_name = "";
            tb.sys_var_value = sParam.CardType;
            tb.is_changed = "否";
            tb.sys_var_desc = "";
            tb.sys_ver_flag = "1";
            tb.sys_inited = "";
            tb.memo = "";
            tb.branch_no = _settingParam.BranchNo;
            tb.oper_id = _settingParam.OperId; 
            tbList.Add(tb);

            // M1 is sent only when the stored settings have no M1 yet and the new settings carry
            // one. This method therefore never overwrites an M1 the stored settings already hold.
            if (string.IsNullOrEmpty(_settingParam.M1) && !string.IsNullOrEmpty(sParam.M1))
            {
                tb = new t_sys_system();
                tb.sys_var_id = "M1";
                tb.sys_var_name = "";
                tb.sys_var_value = sParam.M1;
                tb.is_changed = "否";
                tb.sys_var_desc = "";
                tb.sys_ver_flag = "1";
                tb.sys_inited = "";
                tb.memo = "";
                tb.branch_no = _settingParam.BranchNo;
                tb.oper_id = _settingParam.OperId; 
                tbList.Add(tb);
            }

            // All rows go to the server in one call. A failure adds 2 to any local-file flag,
            // giving 3 when both failed.
            if (!dbHelper.S_SaveParamToServerDb(tbList))
            {
                ret += 2;
            }
            return ret;
        }
    }
}
