/*
 * Provides a COM-visible front end for a card reader/writer. Its public methods return strings in
 * which "0" means success and anything else is a message, most of them starting with "失败#". Read
 * is the exception: on success it returns the value read. Init validates passwords and maps a
 * product identifier to a ProductVersion. It then stores the settings in the shared McContext
 * singleton and clears any cached reader. Each card operation calls InitRW, which builds the
 * reader through RWFactory on first use, caches it in that same context and forwards the call to
 * the matching ICardRW method. Each public method catches exceptions, logs them through LogWriter
 * and returns a generic failure string.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;

namespace MemoryCard
{
    /// <summary>
    /// The fixed Guid gives the class a stable COM class id. ClassInterfaceType.None means COM
    /// clients reach it only through the interfaces it implements, and ComSourceInterfaces names
    /// ICardManager as its COM event source interface.
    /// </summary>
    [Guid("ACC7912C-A8F1-4930-814A-4E9ECD3642EA")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ICardManager))]  
    public class CardManager : ICardManager
    {
        /// <summary>
        /// Must succeed before any card operation, because InitRW fails while McContext has no
        /// SParam. A failure message is written to the log, except for the two password-length
        /// failures: they return from inside the try before the logging step is reached.
        /// </summary>
        public string Init(string productVer, string basePWD, string M1PWD, string agentid, string appDir)
        {
            string _result = "0";
            // Assigned before anything else so that every LogWriter call below, including the one
            // on the exception path, sees the caller's application directory.
            LogWriter.appDir = appDir;
            try
            {
                // A null or empty password passes, and any other value must be exactly six
                // characters: "12345" fails and "123456" passes. These two failure messages carry
                // no 失败# prefix.
                if (!string.IsNullOrEmpty(basePWD) && basePWD.Length != 6)
                {
                    _result = "传入的出厂密码错误，必须是6位长度密码！";
                    return _result;
                }
                if (!string.IsNullOrEmpty(M1PWD) && M1PWD.Length != 6)
                {
                    _result = "传入的M1卡密码错误，必须是6位长度密码！";
                    return _result;
                }
                SettingParam sParam = new SettingParam();
                if (productVer == null)
                {
                    _result = "失败#传入的产品标识值为null";
                }
                else
                {
                    bool b = true;
                    // Trimming and lower-casing make the match ignore case and surrounding spaces,
                    // so " ZM10_Branch " selects zm10_branch.
                    string version = productVer.Trim().ToLower();
                    switch (version)
                    {
                        case "zm9":
                            sParam.ProductVer = ProductVersion.zm9;
                            break;
                        case "zm9_branch":
                            sParam.ProductVer = ProductVersion.zm9_branch;
                            break;
                        case "zm10":
                            sParam.ProductVer = ProductVersion.zm10;
                            break;
                        case "zm10_branch":
                            sParam.ProductVer = ProductVersion.zm10_branch;
                            break;
                        case "balv3":
                            sParam.ProductVer = ProductVersion.balv3;
                            break;
                        case "balv3_branch":
                            sParam.ProductVer = ProductVersion.balv3_branch;
                            break;
                        case "fsv9":
                            sParam.ProductVer = ProductVersion.fsv9;
                            break;
                        case "fsv9_branch":
                            sParam.ProductVer = ProductVersion.fsv9_branch;
                            break;
                        case "yytv3":
                            sParam.ProductVer = ProductVersion.yytv3;
                            break;
                        case "yytv3_branch":
                            sParam.ProductVer = ProductVersion.yytv3_branch;
                            break;
                        case "bakev9":
                            sParam.ProductVer = ProductVersion.bakev9;
                            break;
                        case "bakev9_branch":
                            sParam.ProductVer = ProductVersion.bakev9_branch;
                            break;
                        case "sxposv8":
                            sParam.ProductVer = ProductVersion.sxposv8;
                            break;
                        case "sxposv8_branch":
                            sParam.ProductVer = ProductVersion.sxposv8_branch;
                            break;
                        // An unrecognized identifier leaves b false, so the shared context is not
                        // touched and settings stored by an earlier successful Init stay in
                        // effect.
                        default:
                            b = false;
                            StringBuilder s = new StringBuilder();
                            s.Append("失败#传入的产品标识值[");
                            s.Append(version);
                            s.Append("]不在支持的产品列表中。");
                            _result = s.ToString();
                            break;
                    }
                    if (b)
                    {
                        // The settings are stored before LoadParamsFromLocal runs. CurrentCardRW
                        // is cleared so that the next InitRW builds a reader for these settings
                        // instead of reusing one made for an earlier product.
                        McContext.GetMcContext().SParam = sParam;
                        McContext.GetMcContext().CurrentCardRW = null;
                        McContext.GetMcContext().appDir = appDir;

                        if (!McContext.GetMcContext().LoadParamsFromLocal(basePWD, M1PWD, agentid))
                        {
                            _result = "失败#加载设置数据失败";
                        }
                        // Checked after the load, so when the load fails and no reader type is
                        // set, this message replaces the load failure. The settings stay stored in
                        // the context in both cases.
                        if (McContext.GetMcContext().SParam.RWType == "NONE")
                        {
                            _result = "未设置读写卡器！";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _result = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            // Only non-success results are logged; "0" is returned silently.
            if (_result != "0")
            {
                LogWriter.WriteLog(_result);
            }
            return _result;
        }

        /// <summary>
        /// Common first step of every card operation. It returns "0" when McContext holds a reader,
        /// creating one from SParam through RWFactory on first use and reusing it until Init clears
        /// it. A null SParam gives a not-initialized failure.
        /// </summary>
        private string InitRW()
        {
            McContext mcCtx = McContext.GetMcContext();
            string result = "0";
            if (mcCtx.SParam != null)
            {
                if (mcCtx.CurrentCardRW == null)
                {
                    mcCtx.CurrentCardRW = RWFactory.GetCardRW(mcCtx.SParam);
                }
                // Covers a factory that returns no reader for the configured type. The null stays
                // in the context, so the factory is asked again on the next call.
                if (mcCtx.CurrentCardRW == null)
                {
                    result = "失败#未找到对应读写卡器类型实例";
                }
            }
            else
            {
                result = "失败#未初始化读写卡器程序";
            }
            return result;
        }

        /// <summary>
        /// type "0" calls ReadVipNo, "1" calls ReadVipAmt and "2" calls ReadVipPwd, and ringing is
        /// passed through unchanged. On success the value read is returned instead of "0". On
        /// failure the status message is logged and returned, so a caller can only tell the two
        /// apart by their content.
        /// </summary>
        public string Read(string type,string ringing)
        {
            string readValue = string.Empty;
            string resultCode = string.Empty;
            try
            {
                resultCode = InitRW();
                if (resultCode == "0")
                {
                    ICardRW currentCard = McContext.GetMcContext().CurrentCardRW;
                    if (currentCard == null)
                    {
                        resultCode = "失败#未初始化读写卡器";
                    }
                    else
                    {
                        if (type == "0")
                        {
                            resultCode = currentCard.ReadVipNo(out readValue,ringing);
                        }
                        else if (type == "1")
                        {
                            resultCode = currentCard.ReadVipAmt(out readValue, ringing);
                        }
                        else if (type == "2")
                        {
                            resultCode = currentCard.ReadVipPwd(out readValue, ringing);
                        }
                        else
                        {
                            StringBuilder errMsg = new StringBuilder();
                            errMsg.Append("失败#操作参数");
                            // A null type gets its own message because appending a null string to
                            // the builder adds nothing, which would leave empty brackets.
                            if (type == null)
                            {
                                errMsg.Append("为null!");
                            }
                            else
                            {
                                errMsg.Append("[");
                                errMsg.Append(type);
                                errMsg.Append("]错误！");
                            }
                            resultCode = errMsg.ToString();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                resultCode = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            if (resultCode == "0")
            {
                return readValue;
            }
            else
            {
                LogWriter.WriteLog(resultCode);
                return resultCode;
            }
        }

        /// <summary>
        /// type selects the field as in Read. cardId is forwarded only for amount and password
        /// writes; a number write sends data alone. Returns "0" or a failure message, which is
        /// logged.
        /// </summary>
        public string Write(string cardId, string data, string type,string ringing)
        {
            string result = string.Empty;
            try
            {
                result = InitRW();
                if (result == "0")
                {
                    ICardRW currentCard = McContext.GetMcContext().CurrentCardRW;
                    if (currentCard == null)
                    {
                        result = "失败#未初始化读写卡器";
                    }
                    else
                    {
                        if (type == "0")
                        {
                            result = currentCard.WriteVipNo(data,ringing);
                        }
                        else if (type == "1")
                        {

                            decimal d = 0;
                            // Parsed with Decimal.TryParse under the current culture, so "12.50"
                            // becomes 12.50 where the culture uses a dot separator. Text that does
                            // not parse, including null data, yields a failure that quotes data.
                            if (Decimal.TryParse(data, out d))
                            {
                                result = currentCard.WriteVipAmt(cardId,d,ringing);
                            }
                            else
                            {
                                StringBuilder updMsg = new StringBuilder();
                                updMsg.Append("失败#金额[");
                                updMsg.Append(data);
                                updMsg.Append("]转换格式失败");
                                result = updMsg.ToString();
                            }

                        }
                        else if (type == "2")
                        {
                            result = currentCard.WriteVipPwd(cardId, data,ringing);
                        }
                        else
                        {
                            StringBuilder errMsg = new StringBuilder();
                            errMsg.Append("失败#操作参数");
                            if (type == null)
                            {
                                errMsg.Append("为null!");
                            }
                            else
                            {
                                errMsg.Append("[");
                                errMsg.Append(type);
                                errMsg.Append("]错误！");
                            }
                            result = errMsg.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            if (result != "0")
            {
                LogWriter.WriteLog(result);
            }
            return result;
        }

        /// <summary>
        /// Shows the settings form modally for the given directory. It needs no prior Init and
        /// reads no McContext state here. It returns "0" after the dialog closes, or a failure if
        /// an exception is thrown.
        /// </summary>
        public string Setting(string appDir)
        {
            string result = "0";
            try
            {
                FrmSetting f = new FrmSetting(appDir);
                f.ShowDialog();
                f.Dispose();
            }
            catch (Exception ex)
            {
                result = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            return result;
        }
        /// <summary>
        /// Unlike Read, Write and GetKeyboardInput, this method and the next two return reader
        /// failures without logging them; only exceptions are logged.
        /// </summary>
        public string MakCard(string ringing)
        {
            string result = string.Empty;
            try
            {
                result = InitRW();
                if (result == "0")
                {
                    ICardRW currentCard = McContext.GetMcContext().CurrentCardRW;
                    if (currentCard == null)
                    {
                        result = "失败#未初始化读写卡器";
                    }
                    else
                    {
                        result = currentCard.MakCard(ringing);
                    }
                }
            }
            catch (Exception ex)
            {
                result = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            return result;
        }

        public string SetIcrwPass(string ringing)
        {
            string result = string.Empty;
            try
            {
                result = InitRW();
                if (result == "0")
                {
                    ICardRW currentCard = McContext.GetMcContext().CurrentCardRW;
                    if (currentCard == null)
                    {
                        result = "失败#未初始化读写卡器";
                    }
                    else
                    {
                        result = currentCard.SetIcrwPass(ringing);
                    }
                }
            }
            catch (Exception ex)
            {
                result = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            return result;
        }

        /// <summary>
        /// cardId and ringing reach the reader unchanged, and its status string is returned as is.
        /// </summary>
        public string BlankOut(string cardId, string ringing)
        {
            string result = string.Empty;
            try
            {
                result = InitRW();
                if (result == "0")
                {
                    ICardRW currentCard = McContext.GetMcContext().CurrentCardRW;
                    if (currentCard == null)
                    {
                        result = "失败#未初始化读写卡器";
                    }
                    else
                    {
                        result = currentCard.BlankOut(cardId, ringing);
                    }
                }
            }
            catch (Exception ex)
            {
                result = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            return result;
        }

        /// <summary>
        /// input is passed by reference straight to the reader, so whatever the reader stores in it
        /// reaches the COM caller. length is forwarded unchanged. Failures are logged before they
        /// are returned.
        /// </summary>
        public string GetKeyboardInput(ref string input, int length)
        {
            string result = string.Empty;
            try
            {
                result = InitRW();
                if (result == "0")
                {
                    ICardRW currentCard = McContext.GetMcContext().CurrentCardRW;
                    if (currentCard == null)
                    {
                        result = "失败#未初始化读写卡器";
                    }
                    else
                    {
                        result = currentCard.GetKeyboardInput(ref input, length);
                    }
                }
            }
            catch (Exception ex)
            {
                result = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            if (result != "0")
            {
                LogWriter.WriteLog(result);
            }
            return result;
        }
    }
}
