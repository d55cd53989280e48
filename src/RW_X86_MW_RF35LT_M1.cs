/*
 * Drives a contactless card reader through a native library to read and write three 16-byte data
 * blocks of a member card: block 8 holds the card number, block 9 the encoded balance and block 10
 * the member password. Each public operation runs the same sequence. Init opens the port, loads a
 * key, polls for a card and authenticates sector 2; then the block reads or writes run; then a
 * finally block resets and closes the reader and puts the handle back to -1. Results are returned
 * as strings, "0" on success or "失败#" plus a reason, with an optional beep.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MemoryCard
{
    /// <summary>
    /// M1卡读写器
    /// </summary>
    internal class RW_X86_MW_RF35LT_M1 : RwBase, ICardRW
    {
        /// <summary>
        /// Handle returned by rf_init, where -1 means no reader is open. Init sets it and the
        /// finally block of every public operation puts it back to -1, so a handle exists only
        /// during one call. Concurrent calls on one instance would share this single field.
        /// </summary>
        private short _hDev = -1;//端口
        // 装载密码模式
        private readonly byte _LoadMode = 0;
        /// <summary>
        /// Source of the reader settings. Init reads the port, baud rate and both keys from its
        /// SParam each time it runs instead of caching them in this class.
        /// </summary>
        private McContext _mcContext = McContext.GetMcContext();

        #region

        /// <summary>
        /// 打开读卡器
        /// </summary>
        /// <param name="port">端口</param>
        /// <param name="baud">波特率</param>
        /// <returns>读写器或指示付句柄；负值(-1)-表示通信失败 </returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_init(Int32 port, Int32 baud);
        /// <summary>
        /// 装入密钥
        /// </summary>
        /// <param name="icdev">通信句柄</param>
        /// <param name="mode">密钥标志=0->A密钥，!=0->B密钥，</param>
        /// <param name="sec">密钥区号（每区4扇区）；</param>
        /// <param name="nKey">密钥</param>
        /// <returns>>=0,成功；<0,失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_load_key(Int16 icdev, Byte mode, Byte sec, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)]Byte [] nKey);
        /// <summary>
        /// 寻卡
        /// </summary>
        /// <param name="icdev">通信句柄</param>
        /// <param name="mode">寻卡模式=0，寻未进入休眠状态的卡=1，寻所有的卡</param>
        /// <param name="Snr">返回卡的序列号</param>
        /// <returns>=0,成功；<0,失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_card(Int16 icdev, Byte mode, ref UInt32 Snr);
        /// <summary>
        /// 校验密钥
        /// </summary>
        /// <param name="icdev">通信句柄</param>
        /// <param name="mode">密钥模式=0,用A密钥校验，非0,用B密钥校验</param>
        /// <param name="sec">区号（0~15）</param>
        /// <returns>=0,成功；<0,失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_authentication(Int16 icdev, byte mode, byte sec);
        /// <summary>
        /// 读一块
        /// </summary>
        /// <param name="icdev">通信句柄</param>
        /// <param name="adr">块地址</param>
        /// <param name="data">接收的数据</param>
        /// <returns>=0,成功；<0,失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_read(Int16 icdev, byte adr, [Out][MarshalAs(UnmanagedType.LPArray, SizeConst = 16)] byte[] data);
        /// <summary>
        /// 读卡器重置
        /// </summary>
        /// <param name="icdev">通信句柄</param>
        /// <param name="p_time">延时时间（ms）最大65535）</param>
        /// <returns>=0,成功；<0,失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_reset(Int16 icdev, UInt16 p_time);
        /// <summary>
        /// 关闭串口
        /// </summary>
        /// <param name="icdev">通信句柄</param>
        /// <returns>=0,成功；<0,失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_exit(short icdev);
        /// <summary>
        /// 写一块
        /// </summary>
        /// <param name="icdev">通信句柄</param>
        /// <param name="adr">块地址,块地址应是3的倍数</param>
        /// <param name="data">要写入的数据（16字节）</param>
        /// <returns>=0,成功；<0,失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_write(Int16 icdev, byte adr, byte[] data);
        /// <summary>
        /// 校验写入的数据
        /// </summary>
        /// <param name="icdev">icdev 通信句柄</param>
        /// <param name="Snr">卡片序列号</param>
        /// <param name="mode">密钥模式，=0,用A密钥校验,!=0,用B密钥校验</param>
        /// <param name="adr">块地址</param>
        /// <param name="data">输入的数据（长度为16字节）</param>
        /// <returns>0正确，非0错误</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_check_write(Int16 icdev, UInt32 Snr, byte mode, byte adr, byte[] data);
        /// <summary>
        /// 改变扇区控制块的密码
        /// </summary>
        /// <param name="icdev">icdev 通信句柄</param>
        /// <param name="set">扇区号</param>
        /// <param name="keyA">原扇区密码A</param>
        /// <param name="b0">设置扇区存储块0(块地址为0、1、2）的使用方式（当set为0扇区时，应尽量避免把块0设为值块使用）</param>
        /// <param name="b1">设置扇区存储块1(块地址为0、1、2）的使用方式</param>
        /// <param name="b2">设置扇区存储块2(块地址为0、1、2）的使用方式</param>
        /// <param name="b3">设置扇区尾块3 的访问权限</param>
        /// <param name="bk">设置扇区尾块3 中密码 KeyB 的值</param>
        /// <param name="keyB">扇区密码 B（要改写入的）</param>
        /// <returns>=0 成功；<0 失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_changeb3(Int16 icdev, byte set, [MarshalAs(UnmanagedType.LPArray, SizeConst = 6)]byte[] keyA, byte b0, byte b1, byte b2, byte b3, byte bk, byte[] keyB);
        /// <summary>
        /// 读卡器响铃
        /// </summary>
        /// <param name="icdev">icdev 通信句柄</param>
        /// <param name="p_time">响铃时间</param>
        /// <returns>=0 成功；<0 失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_beep(Int16 icdev, UInt16 p_time);
        /// <summary>
        /// 读一块, 返回一个十六进制串
        /// </summary>
        /// <param name="icdev">icdev 通信句柄</param>
        /// <param name="adr">块地址</param>
        /// <param name="data">接收的十六进制串</param>
        /// <returns>=0 成功；<0 失败</returns>
        [DllImport("mwrf32.dll")]
        public static extern short rf_read_hex(IntPtr icdev, Byte adr, [Out][MarshalAs(UnmanagedType.LPArray, SizeConst = 16)]Byte[] data);

        #endregion

        /// <summary>
        /// 初始化读写器
        /// </summary>
        /// <param name="pwdType">使用密码(0 前缀密码, 1 基础密码)</param>
        /// <returns>卡号</returns>
        internal override uint Init(int pwdType)
        {
            // Card serial filled in by rf_card. It is returned to callers, and the write methods
            // pass it to rf_check_write.
            uint tSnr = 0;

            //初始化通信端口
            short intPort = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            // GetPortNum gives -1 for a blank, unrecognised or unparsable port, including the
            // "NONE" value that SettingParam stores for an empty setting. An unconfigured reader
            // therefore fails here, before any native call is made.
            if (intPort < 0)
                throw new ApplicationException("读写器参数未初始!");

            // The baud rate is a ushort setting, widened here to the Int32 that the native call
            // takes.
            _hDev = rf_init(intPort, _mcContext.SParam.RWBaudRate);
            if (_hDev < 0)
            {
                // The message is built before _hDev is reset so that it carries the negative code
                // returned by the library.
                string msg = _hDev.ToString() + ",初始读写器失败!";
                _hDev = -1;
                throw new ApplicationException(msg);
            }
            //载入密码
            byte[] key = pwdType == 0 ? _mcContext.SParam.RwPass : _mcContext.SParam.BaseRwPass;
            // Loads the key for sector 2 using _LoadMode (0) as the key mode. The same _LoadMode
            // is later passed to rf_authentication and rf_check_write, so loading, authenticating
            // and verifying all use one key mode. A pwdType of 0 selects RwPass and any other
            // value selects BaseRwPass.
            short res = rf_load_key(_hDev, _LoadMode, 2, key);
            if (res != 0)
            {
                throw new ApplicationException("载入密码失败!");
            }
            //寻卡
            bool isOk = false;
            // Polls up to 100 times with no pause between attempts and stops at the first success.
            // If every attempt fails, res keeps the last return code, and that code goes into the
            // error message.
            for (int i = 0; i < 100; i++)
            {
                res = rf_card(_hDev, 0, ref tSnr);
                if (res == 0)
                {
                    isOk = true;
                    break;
                }
            }
            if (!isOk)
            {
                throw new ApplicationException(
                        string.Format("寻卡失败，请将卡放置到刷卡区域{0}", res));
            }
            //验证密码
            res = rf_authentication(_hDev, _LoadMode, 2);
            // Only sector 2 is authenticated. Every block the callers touch (8, 9 and 10) is read
            // or written under this single authentication.
            if (res != 0)
            {
                throw new ApplicationException("验证卡密码失败!");
            }

            // The serial is returned only after all four steps succeed; any earlier failure leaves
            // by exception with _hDev possibly still open, and the caller's finally block closes
            // it.
            return tSnr;
        }

        /// <summary>
        /// [读会员卡号]
        /// </summary>
        /// <param name="vipNo">会员卡号（输出参数）</param>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            string rtnStr = string.Empty;
            // vipNo is set to empty first so the out value has a defined value on every failure
            // path.
            vipNo = string.Empty;
            try
            {
                int resInt = -1;
                //1 打开端口，载入密码，寻卡，验证密码
                Init(0);
                //2 读会员卡号
                byte[] bufDt = new byte[16];
                // Block 8 holds the card number as up to 16 bytes in Encoding.Default, padded with
                // zero bytes, in the form WriteVipNo writes it.
                resInt = rf_read(_hDev, 8, bufDt);
                if (resInt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                //3 解析
                if (isRinging == "1") { Ringing(10); }
                // Decoding uses the same Encoding.Default that WriteVipNo used for encoding, so
                // the two must run with the same default encoding for the text to match.
                string str = Encoding.Default.GetString(bufDt);
                int strPoint = str.IndexOf('\0');
                // Cuts the text at the first zero byte. Because the test is strPoint > 0, a block
                // that starts with a zero byte is not cut here; TrimEnd then strips the trailing
                // zeros, so an all-zero block yields an empty number with result "0". Example:
                // "A123" followed by twelve zero bytes gives "A123".
                if (strPoint > 0) { str = str.Substring(0, strPoint); }
                vipNo = str.TrimEnd(new char[] { '\0' });
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                // The failure beep is longer (50 against 10 on success). It sounds only for
                // ApplicationException, which covers the messages thrown by Init and by the checks
                // in this method.
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                // Any other exception is logged and reported with a fixed message instead of its
                // own text.
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                // Runs on every path, including when Init failed before a handle was opened, in
                // which case the native calls receive -1. Anything they throw is swallowed so that
                // the status string is still returned.
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception) { }
                // Marks the reader closed so the next operation starts again from Init.
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// [读会员卡余额]
        /// </summary>
        /// <param name="vipAmt">会员卡金额（输出参数）</param>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            string rtnStr = string.Empty;
            vipAmt = string.Empty;
            try
            {
                int resInt = -1;
                //1 打开端口，载入密码，寻卡，验证密码
                Init(0);
                //2 读会员卡余额
                byte[] bufDt = new byte[16];
                // Block 9 holds the balance as the encoded digit text that WriteVipAmt writes.
                resInt = rf_read(_hDev, 9, bufDt);
                if (resInt != 0)
                {
                    throw new ApplicationException("读卡金额失败!");
                }
                //3 响铃
                if (isRinging == "1") { Ringing(10); }
                //4 解析最终金额
                string str = Encoding.Default.GetString(bufDt);
                int strPoint = str.IndexOf('\0');
                if (strPoint > 0) { str = str.Substring(0, strPoint); }
                str = str.TrimEnd(new char[] { '\0' });
                // Decrypt reverses StringHelper.Encrypt and returns an empty string for empty
                // input.
                str = StringHelper.Decrypt(str);
                int amt = 0;
                // An empty decoded value is accepted and leaves amt at 0, so a blank block reads
                // as a balance of 0. Non-empty text that does not parse as an int is an error.
                if (!int.TryParse(str, out amt) && str.Length > 0)
                {
                    throw new ApplicationException("卡内金额格式错误!");
                }
                // The card stores the amount in units of 1/10000. For example, a stored 123400
                // becomes 12.34.
                decimal tempDec = (decimal)amt / 10000;
                // decimal.ToString() formats with the current culture, so the decimal separator
                // depends on the machine's settings.
                vipAmt = tempDec.ToString();
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception) { }
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// [读会员密码]
        /// </summary>
        /// <param name="vipPwd">会员卡密码（输出参数）</param>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            string rtnStr = string.Empty;
            vipPwd = string.Empty;
            try
            {
                int resInt = -1;
                //1 打开端口，载入密码，寻卡，验证密码
                Init(0);
                //2 读会员卡密码
                byte[] bufDt = new byte[16];
                // Block 10 holds the member password as plain text in Encoding.Default.
                resInt = rf_read(_hDev, 10, bufDt);
                if (resInt != 0)
                {
                    throw new ApplicationException("读卡密码失败!");
                }
                //3 响铃
                if (isRinging == "1") { Ringing(10); }
                //4 解析會員密碼
                string str = Encoding.Default.GetString(bufDt);
                // Only trailing zero bytes are removed here. Unlike the card number, the text is
                // not cut at the first zero byte, so a zero byte inside the block stays in the
                // result.
                vipPwd = str.TrimEnd(new char[] { '\0' });
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception) { }
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// [写会员卡号]
        /// </summary>
        /// <param name="vipNo">写入的会员卡号</param>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            string rtnStr = string.Empty;
            try
            {
                int resInt = -1;
                //1 打开端口，载入密码，寻卡，验证密码
                uint tSnr = Init(0);
                //2 写会员卡号
                byte[] bufDt = new byte[16];
                // The number is trimmed, encoded, and copied into a zero-filled 16-byte block.
                // Bytes past 16 are dropped, so a 20-byte number is stored as its first 16 bytes
                // and reads back shortened.
                byte[] noBytes = Encoding.Default.GetBytes(vipNo.Trim());
                if (noBytes.Length > 16)
                    Array.Copy(noBytes, bufDt, 16);
                else
                    Array.Copy(noBytes, bufDt, noBytes.Length);

                resInt = rf_write(_hDev, 8, bufDt);
                if (resInt != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }
                //3 验证写入
                resInt = rf_check_write(_hDev, tSnr, _LoadMode, 8, bufDt);
                // rf_check_write compares block 8 on the card with serial tSnr against bufDt. A
                // non-zero code is appended to the error message.
                if (resInt != 0)
                {
                    throw new ApplicationException("验证写卡数据失败!" + resInt.ToString());
                }
                //4 响铃
                if (isRinging == "1") { Ringing(10); }
                //5 结束
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception) { }
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// [写会员余额]
        /// </summary>
        /// <param name="vipNo">会员卡号(验证所要修改的卡号与卡上的卡号一致性)</param>
        /// <param name="vipAmt">会员卡余额</param>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            string rtnStr = string.Empty;
            try
            {
                int resInt = -1;
                //1 打开端口，载入密码，寻卡，验证密码
                string cardNo = null;
                // This buffer first receives the card number; it is replaced before the amount is
                // written.
                byte[] bufData = new byte[16];
                uint tSnr = Init(0);
                //2 读卡号验证卡号一致性
                resInt = rf_read(_hDev, 8, bufData);
                if (resInt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                // The card number is decoded the same way as in ReadVipNo and compared with the
                // trimmed vipNo, ignoring case, so "a123" matches a stored "A123". A mismatch
                // stops the method before block 9 is touched.
                cardNo = Encoding.Default.GetString(bufData);
                int strPoint = cardNo.IndexOf('\0');
                if (strPoint > 0) { cardNo = cardNo.Substring(0, strPoint); }
                cardNo = cardNo.TrimEnd(new char[] { '\0' });
                if (!cardNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }
                //3 写会员卡余额
                int amt = (int)(vipAmt * 10000);
                // amt is vipAmt scaled by 10000, with the fraction truncated by the int cast, so
                // 12.34567 becomes 123456. A scaled value outside the int range makes the cast
                // throw OverflowException, which lands in the general catch. The resulting digits,
                // with a leading minus for a negative value, are then encoded by Encrypt.
                string amtText = StringHelper.Encrypt(amt.ToString());
                // A fresh zeroed buffer is needed because bufData still holds the card number that
                // was just read. Reusing it would leave those bytes after the shorter amount text.
                bufData = new byte[16];
                byte[] amtBytes = Encoding.Default.GetBytes(amtText);
                if (amtBytes.Length > 16)
                    Array.Copy(amtBytes, bufData, 16);
                else
                    Array.Copy(amtBytes, bufData, amtBytes.Length);
                resInt = rf_write(_hDev, 9, bufData);
                if (resInt != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }
                //4 验证写入
                resInt = rf_check_write(_hDev, tSnr, _LoadMode, 9, bufData);
                // The check uses the same serial and key mode as the write, and compares against
                // the exact 16 bytes that were sent.
                if (resInt != 0)
                {
                    throw new ApplicationException("验证写卡数据失败!");
                }
                //5 响铃
                if (isRinging == "1") { Ringing(10); }
                //6 结束
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception)
                { }
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// [写会员卡密码]
        /// </summary>
        /// <param name="vipNo">会员卡号(验证所要修改的卡号与卡上的卡号一致性)</param>
        /// <param name="vipPwd">会员卡密码</param>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            string rtnStr = string.Empty;
            try
            {
                int resInt = -1;
                //1 打开端口，载入密码，寻卡，验证密码
                byte[] tData = new byte[16];
                uint tSnr = Init(0);
                string cardNo = null;
                //2 读卡号验证卡号一致性
                resInt = rf_read(_hDev, 8, tData);
                if (resInt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                // Only trailing zero bytes are trimmed before the case-insensitive comparison with
                // vipNo. The cut at the first zero byte that WriteVipAmt applies is not done here.
                cardNo = Encoding.Default.GetString(tData);
                cardNo = cardNo.TrimEnd(new char[] { '\0' });
                if (!cardNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }
                //3 写会员卡密码
                tData = new byte[16];
                // tData is replaced by a new zeroed block first so the card number read into it is
                // not written to block 10 after the password bytes. The password is trimmed and
                // cut to 16 bytes.
                byte[] pwdBytes = Encoding.Default.GetBytes(vipPwd.Trim());
                if (pwdBytes.Length > 16)
                    Array.Copy(pwdBytes, tData, 16);
                else
                    Array.Copy(pwdBytes, tData, pwdBytes.Length);
                resInt = rf_write(_hDev, 10, tData);
                if (resInt != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }
                //4 验证写入
                resInt = rf_check_write(_hDev, tSnr, _LoadMode, 10, tData);
                if (resInt != 0)
                {
                    throw new ApplicationException("验证写卡数据失败!");
                }
                //5 响铃
                if (isRinging == "1") { Ringing(10); }
                //6 结束
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception) { }
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// [制作会员卡]写入系统密码（后续密码验证写入操作），<font color="red">非公司的库存卡需要首先执行该操作</font>
        /// </summary>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string MakCard(string isRinging)
        {
            string rtnStr = string.Empty;//返回字符串
            try
            {
                // Init(1) loads and authenticates with BaseRwPass instead of RwPass, so this
                // operation works on a card that still answers to BaseRwPass. Every other
                // operation uses Init(0).
                int resInt = -1;
                //1 打开端口，载入密码，寻卡，验证密码
                Init(1);
                //2 加载前缀卡密码
                resInt = rf_changeb3(_hDev, 2, _mcContext.SParam.RwPass, 0, 0, 0, 1, 0, _mcContext.SParam.BaseRwPass);
                // rf_changeb3 rewrites the trailer of sector 2. It passes RwPass as keyA,
                // BaseRwPass as keyB, 0 for the three data-block modes, 1 for the trailer mode and
                // 0 for bk. BlankOut makes the same call with the two keys swapped. The Init(0)
                // calls in the other operations then authenticate with RwPass.
                if (resInt != 0)
                {
                    throw new ApplicationException("更改读写密码失败!");
                }
                //3 响铃
                if (isRinging == "1") { Ringing(10); }
                //4 结束
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception) { }
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// [会员卡清空]
        /// </summary>
        /// <param name="vipNo">会员卡号(验证所要修改的卡号与卡上的卡号一致性)</param>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回结果（"0"成功，"失败#...-原因"失败）</returns>
        public string BlankOut(string vipNo, string isRinging)
        {
            string rtnStr = string.Empty;//返回字符串
            try
            {
                int resInt = -1;
                // One buffer serves first for reading the card number and, after being replaced,
                // as the zero block written three times.
                byte[] tData = new byte[16];
                string tNo = null;
                //1 打开端口，载入密码，寻卡，验证密码
                Init(0);
                //2 读卡号验证卡号一致性
                resInt = rf_read(_hDev, 8, tData);
                if (resInt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                tNo = Encoding.Default.GetString(tData);
                // The card number is compared the same way as in WriteVipPwd: trailing zero bytes
                // are trimmed and case is ignored.
                tNo = tNo.TrimEnd(new char[] { '\0' });
                if (!tNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("写的卡号与卡的卡号不一致，不能修改!");
                }

                //3 加载系统密码
                resInt = rf_changeb3(_hDev, 2, _mcContext.SParam.BaseRwPass, 0, 0, 0, 1, 0, _mcContext.SParam.RwPass);
                // The trailer is switched back, with BaseRwPass as keyA, before the data blocks
                // are cleared. If a later write fails, the error is returned with the trailer
                // already changed.
                if (resInt != 0)
                {
                    throw new ApplicationException("还原出厂读写密码失败!");
                }

                // One zeroed 16-byte array is written to blocks 8, 9 and 10. ReadVipNo, ReadVipAmt
                // and ReadVipPwd then read these as an empty number, a balance of 0 and an empty
                // password. None of these writes is followed by rf_check_write.
                tData = new byte[16];
                //4 写会员卡号
                resInt = rf_write(_hDev, 8, tData);
                if (resInt != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }
                //5 写会员卡余额
                resInt = rf_write(_hDev, 9, tData);
                if (resInt != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }
                //6 写会员卡密码
                resInt = rf_write(_hDev, 10, tData);
                if (resInt != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }
                //7 响铃
                if (isRinging == "1") { Ringing(10); }
                //8 结束
                rtnStr = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder tempStr = new StringBuilder();
                tempStr.Append("失败#");
                tempStr.Append(ex.Message);
                rtnStr = tempStr.ToString();
            }
            catch (Exception ex)
            {
                rtnStr = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception) { }
                _hDev = -1;
            }

            return rtnStr;
        }

        /// <summary>
        /// 读写器响铃
        /// </summary>
        /// <param name="time">响铃时长(MS)</param>
        internal override void Ringing(int time)
        {
            try
            {
                // time must fit the UInt16 parameter (0 to 65535); the callers here pass 10 and
                // 50. Exceptions are logged and swallowed. This matters because Ringing is also
                // called inside the catch blocks, where a throw would escape instead of the status
                // string being returned.
                rf_beep(_hDev, (UInt16)time);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog(ex);
            }
        }

        /// <summary>
        /// 写入系统密码前执行的操作（接口中的方法）
        /// </summary>
        /// <param name="isRinging">是否响铃（"1"响铃）</param>
        /// <returns>返回执行结果</returns>
        public string SetIcrwPass(string isRinging)
        {
            return "0";
        }
        /// <summary>
        /// 获取读写器输入（接口中的方法）
        /// </summary>
        /// <param name="input">用户输入</param>
        /// <param name="length">输入长度</param>
        /// <returns>返回结果</returns>
        public string GetKeyboardInput(ref string input, int length)
        {
            return string.Empty;
        }
    }
}
