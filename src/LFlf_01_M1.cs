/*
 * Drives a low-frequency reader through the native lf_pos_dll library to read and write a
 * membership card's number, balance and password, and to swap the card's sector-2 keys. Each card
 * method follows the same cycle. Init opens the reader on the configured port, polls for a card,
 * then loads and authenticates the sector-2 key and returns the card serial. The method then reads
 * or writes block 8, 9 or 10, and a finally block resets the RF field, closes the reader and sets
 * _hDev back to -1. Card methods report "0" on success or "失败#" plus a reason instead of throwing.
 */
namespace MemoryCard
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// 低频180天线+M1卡读写器。
    /// </summary>
    internal class LFlf_01_M1 : RwBase, ICardRW
    {
        #region 设备扩展

        /// <summary>
        /// LF 读写器 初始化
        /// </summary>
        /// <param name="port"></param>
        /// <param name="baud"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_init")]
        public static extern short lf_init(int port, int baud);

        /// <summary>
        /// LF 读写器 载入密钥
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="mode"></param>
        /// <param name="sec"></param>
        /// <param name="nKey"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "rf_load_key")]
        public static extern short lf_load_key(short icdev, byte mode, byte sec, byte[] nKey);

        /// <summary>
        /// LF寻卡操作
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="mode"></param>
        /// <param name="Snr"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_card")]
        public static extern short lf_card(short icdev, byte mode, ref uint Snr);

        /// <summary>
        /// LF执行身份认证
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="mode"></param>
        /// <param name="sec"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "rf_authentication")]
        public static extern short lf_authentication(short icdev, byte mode, byte sec);

        /// <summary>
        /// LF读取M1卡快块数据
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="adr"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_read")]
        public static extern short lf_read(short icdev, byte adr, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 16)] byte[] data);

        /// <summary>
        /// LF读卡器射频场复位
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="p_time"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_reset")]
        public static extern short lf_reset(short icdev, ushort p_time);

        /// <summary>
        /// LF读写器 关闭
        /// </summary>
        /// <param name="icdev"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_exit")]
        public static extern short lf_exit(short icdev);

        /// <summary>
        /// LF向M1卡快内写数据
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="adr"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_write")]
        public static extern short lf_write(short icdev, byte adr, byte[] data);

        /// <summary>
        /// LF M1 卡写入校验
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="Snr"></param>
        /// <param name="mode"></param>
        /// <param name="adr"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_check_write")]
        public static extern short lf_check_write(short icdev, uint Snr, byte mode, byte adr, byte[] data);

        /// <summary>
        /// LF M1 卡密钥更改
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="set"></param>
        /// <param name="keyA"></param>
        /// <param name="b0"></param>
        /// <param name="b1"></param>
        /// <param name="b2"></param>
        /// <param name="b3"></param>
        /// <param name="bk"></param>
        /// <param name="keyB"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "rf_changeb3Ex")]
        public static extern short lf_changeb3Ex(short icdev, byte set, byte[] keyA, byte b0, byte b1, byte b2, byte b3, byte bk, byte[] keyB);

        /// <summary>
        /// LF读写器蜂鸣器提示
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="p_time"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_beep")]
        public static extern short lf_beep(short icdev, ushort p_time);

        /// <summary>
        /// LF 读取M1卡快对应的十六进制数据
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="adr"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        [DllImport("lf_pos_dll.dll", EntryPoint = "lf_read_hex")]
        public static extern short lf_read_hex(IntPtr icdev, byte adr, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 16)] byte[] data);

        /// <summary>
        /// Handle returned by lf_init; -1 means no reader is open. Init sets it and every card
        /// method's finally block sets it back to -1, so each call works on a freshly opened
        /// handle.
        /// </summary>
        private short _hDev = -1;
        /// <summary>
        /// Mode byte passed unchanged to lf_load_key, lf_authentication and lf_check_write, so
        /// those three calls always agree on mode.
        /// </summary>
        private readonly byte _LoadMode = 0x00;
        /// <summary>
        /// Shared context supplying the port text, the baud rate and the two sector keys RwPass and
        /// BaseRwPass that Init, MakCard and BlankOut use.
        /// </summary>
        private McContext _mcContext = McContext.GetMcContext();


        /// <summary>
        /// Every failure throws ApplicationException, which the calling card method turns into a
        /// "失败#" result. When Init throws after lf_init succeeded, _hDev still holds the open
        /// handle, and the caller's finally block closes it. The returned serial is what the write
        /// methods pass to lf_check_write.
        /// </summary>
        internal override uint Init(int pwdType)
        {
            uint snr = 0;

            // GetPortNum turns the configured port text into a number; a negative result is
            // treated as an unset reader configuration and stops before any native call.
            short port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            if (port < 0) throw new ApplicationException("读写器参数未初始!");
            _hDev = lf_init(port, _mcContext.SParam.RWBaudRate);
            // lf_init signals failure with a negative code, which goes into the message before
            // _hDev is reset; for example, a return of -3 gives "-3,初始读写器失败!".
            if (_hDev < 0)
            {
                var msg = _hDev.ToString() + ",初始读写器失败!";
                _hDev = -1;
                throw new ApplicationException(msg);
            }

            short i = 0;
            // pwdType 0 selects RwPass and any other value selects BaseRwPass; MakCard is the only
            // caller here that passes 1.
            byte[] rwkey = (pwdType == 0) ? _mcContext.SParam.RwPass : _mcContext.SParam.BaseRwPass;
            //判断是否感卡
            var ret = false;
            // Polls lf_card up to 100 times with no pause between tries and stops at the first
            // zero return, which fills snr; if no try succeeds, i keeps the last error code for
            // the message.
            for (int ii = 0; ii < 100; ii++)
            {
                i = lf_card(_hDev, 0, ref snr);
                if (i == 0)
                {
                    ret = true;
                    break;
                }
            }

            if (!ret) { throw new ApplicationException(string.Format("寻卡失败，请将卡放置到刷卡区域{0}", i)); }

            //载入密码
            i = lf_load_key(_hDev, _LoadMode, 2, rwkey);
            if (i != 0)
            {
                throw new ApplicationException("载入密码失败!");
            }
            //验证传入密码是否正确
            i = lf_authentication(_hDev, _LoadMode, 2);
            // Key loading and authentication both name sector 2, which in the
            // four-blocks-per-sector MIFARE Classic layout holds blocks 8, 9 and 10. One
            // authentication here covers every block the card methods read or write after Init
            // returns.
            if (i != 0)
            {
                throw new ApplicationException("验证卡密码失败!");
            }

            return snr;
        }

        /// <summary>
        /// 发出提示声音
        /// </summary>
        /// <param name="time">时间，单位10ms</param>
        internal override void Ringing(int time)
        {
            // Beep errors are logged and swallowed, so a failed beep never changes the card
            // operation's result. The cast wraps out-of-range values, so 70000 becomes 4464; the
            // calls here use 10 (100 ms) and 50 (500 ms).
            try
            {
                lf_beep(_hDev, (ushort)time);
            }
            catch (Exception exc)
            {
                LogWriter.WriteErrLog(exc);
            }
        }
        #endregion

        /// <summary>
        /// 读卡号
        /// </summary>
        /// <param name="vipNo">输出会员卡号</param>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0#会员卡号，0：成功、非0：失败加失败原因</returns>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            // On success this returns "0" and puts the number in vipNo; on any failure vipNo stays
            // empty.
            string strRtn = string.Empty;
            vipNo = string.Empty;

            try
            {
                int i = -1;
                Init(0);

                byte[] cardData = new byte[16];

                // Block 8 holds the card number as up to 16 bytes of text padded with zeros, the
                // layout WriteVipNo writes.
                i = lf_read(_hDev, 8, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                else
                {
                    // The short beep (10) marks success; failures use the longer 50 in the
                    // ApplicationException handler.
                    if (isRinging == "1") { Ringing(10); }
                    // Decoded with Encoding.Default, the same encoding WriteVipNo uses when
                    // storing the number.
                    string cardRtn = Encoding.Default.GetString(cardData);

                    // The text is cut at the first NUL, so "A123" followed by twelve zero bytes
                    // becomes "A123". When the block starts with NUL (index 0), nothing is cut; an
                    // all-zero block then trims to an empty number.
                    int index = cardRtn.IndexOf('\0');
                    if (index > 0)
                    {
                        cardRtn = cardRtn.Substring(0, index);
                    }

                    cardRtn = cardRtn.TrimEnd('\0');
                    vipNo = cardRtn;
                    strRtn = "0";
                }
            }
            catch (ApplicationException exc)
            {
                // Only ApplicationException failures, thrown by Init or the checks above, pass
                // their message on and get the long beep. Any other exception falls to the next
                // handler, which logs it and returns a generic text without a beep.
                if (isRinging == "1") { Ringing(50); }

                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                // Runs after both success and failure, including when Init threw before opening
                // the reader. Errors from lf_reset and lf_exit are ignored so cleanup cannot
                // replace the result, and _hDev goes back to -1 so the next call opens a new
                // handle.
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }

            return strRtn;
        }

        /// <summary>
        /// 读卡余额
        /// </summary>
        /// <param name="vipAmt">输出会员卡余额</param>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0#会员卡余额，0：成功、非0：失败加失败原因</returns>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            string strRtn = string.Empty;
            vipAmt = string.Empty;
            try
            {
                int i = -1;
                Init(0);
                byte[] cardData = new byte[16];
                // Block 9 holds the balance written by WriteVipAmt: encrypted text of an integer
                // count of ten-thousandths.
                i = lf_read(_hDev, 9, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("读卡金额失败!");
                }
                else
                {
                    if (isRinging == "1") { Ringing(10); }
                    string cardRtn = Encoding.Default.GetString(cardData);

                    // Same NUL cut and trim as ReadVipNo, done before decrypting so padding bytes
                    // are not handed to StringHelper.Decrypt.
                    int index = cardRtn.IndexOf('\0');
                    if (index > 0)
                    {
                        cardRtn = cardRtn.Substring(0, index);
                    }

                    cardRtn = cardRtn.TrimEnd('\0');
                    cardRtn = StringHelper.Decrypt(cardRtn);
                    var amt = 0;
                    // A blank block reads as "0"; decrypted text that is not a valid int is an error.
                    if (!int.TryParse(cardRtn, out amt) && cardRtn.Length > 0)
                    {
                        throw new ApplicationException("卡内金额格式错误!");
                    }
                    // The decimal division undoes WriteVipAmt's scaling without float rounding;
                    // for example, a stored 123450 becomes 12.345, and a blank block leaves amt at
                    // 0 so vipAmt is "0".
                    decimal d = amt / 10000M;
                    vipAmt = d.ToString();

                    strRtn = "0";
                }
            }
            catch (ApplicationException exc)
            {
                if (isRinging == "1") { Ringing(50); }

                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }

            return strRtn;
        }

        /// <summary>
        /// 读卡密码
        /// </summary>
        /// <param name="vipPwd">输出会员卡密码</param>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0#会员卡密码，0：成功、非0：失败加失败原因</returns>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            string strRtn = string.Empty;
            vipPwd = string.Empty;

            try
            {
                int i = -1;
                Init(0);
                byte[] cardData = new byte[16];
                // Block 10 holds the password as zero-padded text, as WriteVipPwd stores it.
                i = lf_read(_hDev, 10, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("读卡密码失败!");
                }
                else
                {
                    if (isRinging == "1") { Ringing(10); }
                    string cardRtn = Encoding.Default.GetString(cardData);

                    // Unlike ReadVipNo, only trailing NULs are removed, so bytes after an embedded
                    // NUL stay in the password.
                    cardRtn = cardRtn.TrimEnd('\0');
                    vipPwd = cardRtn;
                    strRtn = "0";
                }
            }
            catch (ApplicationException exc)
            {
                if (isRinging == "1") { Ringing(50); }

                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }

            return strRtn;
        }
        /// <summary>
        /// 写卡号
        /// </summary>
        /// <param name="vipNo">会员卡号</param>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0：成功、非0：失败加失败原因</returns>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            string strRtn = string.Empty;
            try
            {
                int i = -1;
                // The serial is kept for lf_check_write, which is called with the same block and
                // data after the write.
                var snr = Init(0);

                byte[] cardData = new byte[16];
                // The trimmed number is copied into a zeroed 16-byte block: "A123" fills 4 bytes
                // and leaves 12 zeros. Text that encodes to more than 16 bytes keeps only its
                // first 16, so ReadVipNo returns that shorter form.
                byte[] noBytes = Encoding.Default.GetBytes(vipNo.Trim());
                if (noBytes.Length > 16) Array.Copy(noBytes, cardData, 16);
                else Array.Copy(noBytes, cardData, noBytes.Length);

                // 08 is plain decimal 8 in C#. The block is written and then checked; either
                // failure is reported with no retry.
                i = lf_write(_hDev, 08, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }

                i = lf_check_write(_hDev, snr, _LoadMode, 08, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("验证写卡数据失败!");
                }

                if (isRinging == "1") { Ringing(10); }
                strRtn = "0";
            }
            catch (ApplicationException exc)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }

            return strRtn;
        }

        /// <summary>
        /// 写卡余额
        /// </summary>
        /// <param name="vipNo">会员号码</param>
        /// <param name="vipAmt">会员卡余额</param>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0：成功、非0：失败加失败原因</returns>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            string strRtn = string.Empty;
            try
            {
                int i = -1;
                string strcardNo = null;
                byte[] data = new byte[16];
                var snr = Init(0);
                // Reads block 8 first and throws before any write unless the stored number equals
                // the trimmed vipNo ignoring case, so the balance goes only to the card the caller
                // named.
                i = lf_read(_hDev, 8, data);
                if (i != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                strcardNo = Encoding.Default.GetString(data);

                // Same NUL cut and trim as ReadVipNo, so the comparison sees only the number text.
                int index = strcardNo.IndexOf('\0');
                if (index > 0)
                {
                    strcardNo = strcardNo.Substring(0, index);
                }

                strcardNo = strcardNo.TrimEnd('\0');

                if (!strcardNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase)) // 卡号比较
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }

                // Scales to an integer count of ten-thousandths; for example, 12.3456 gives
                // 123456, and the cast drops further digits, so 12.34567 also gives 123456.
                // Balances above 214748.3647 overflow int, and that failure reaches the generic
                // exception handler.
                var amt = (int)(vipAmt * 10000); //扩大一万倍，精确到小数点后4位
                string amtText = StringHelper.Encrypt(amt.ToString());

                byte[] cardData = new byte[16];
                byte[] amtBytes = Encoding.Default.GetBytes(amtText);
                // Same zero-padded 16-byte copy as WriteVipNo; block 9 stores at most the first 16
                // bytes of the encrypted text.
                if (amtBytes.Length > 16) Array.Copy(amtBytes, cardData, 16);
                else Array.Copy(amtBytes, cardData, amtBytes.Length);

                i = lf_write(_hDev, 09, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }

                // Verifies block 9 against the same data using the serial from Init before success
                // is reported.
                i = lf_check_write(_hDev, snr, _LoadMode, 09, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("验证写卡数据失败!");
                }

                if (isRinging == "1") { Ringing(10); }
                strRtn = "0";
            }
            catch (ApplicationException exc)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }

            return strRtn;
        }

        /// <summary>
        /// 写卡密码
        /// </summary>
        /// <param name="vipNo">会员号码</param>
        /// <param name="vipPwd">卡密码</param>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0：成功、非0：失败加失败原因</returns>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            string strRtn = string.Empty;

            try
            {
                int i = -1;
                byte[] data = new byte[16];
                var snr = Init(0);
                string strCardVipNo = null;

                i = lf_read(_hDev, 8, data);
                if (i != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                strCardVipNo = Encoding.Default.GetString(data);
                // Here the block text is only trimmed of trailing NULs, not cut at the first NUL
                // as in WriteVipAmt, before it is compared with vipNo.
                strCardVipNo = strCardVipNo.TrimEnd('\0');

                if (!strCardVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }

                // A fresh zeroed buffer is required because data still holds the block 8 bytes;
                // reusing it would leave number bytes after a shorter password.
                data = new byte[16];
                byte[] pwdBytes = Encoding.Default.GetBytes(vipPwd.Trim());
                if (pwdBytes.Length > 16) Array.Copy(pwdBytes, data, 16);
                else Array.Copy(pwdBytes, data, pwdBytes.Length);

                // Block 10 takes the password, then lf_check_write verifies it with the serial
                // from Init.
                i = lf_write(_hDev, 10, data);
                if (i != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }

                i = lf_check_write(_hDev, snr, _LoadMode, 10, data);
                if (i != 0)
                {
                    throw new ApplicationException("验证写卡数据失败!");
                }

                if (isRinging == "1") { Ringing(10); }
                strRtn = "0";
            }
            catch (ApplicationException exc)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return strRtn;

        }

        /// <summary>
        /// 制卡
        /// </summary>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0：成功、非0：失败加失败原因</returns>
        public string MakCard(string isRinging)
        {
            string strRtn = string.Empty;

            try
            {
                int i = -1;

                // Init(1) authenticates sector 2 with BaseRwPass, the key BlankOut passes as keyA
                // when it reverses this change.
                Init(1);

                // 卡初始化
                i = lf_changeb3Ex(_hDev, 2, _mcContext.SParam.RwPass, 0, 0, 0, 0x01, 0, _mcContext.SParam.BaseRwPass);
                // The key change passes RwPass as keyA and BaseRwPass as keyB, with b0 to b3 set
                // to 0, 0, 0, 0x01 and bk set to 0. No data block is written. BlankOut makes the
                // same call with the two keys swapped.
                if (i != 0)
                {
                    throw new ApplicationException("更改读写密码失败!");
                }

                if (isRinging == "1") { Ringing(10); }
                strRtn = "0";
            }
            catch (ApplicationException exc)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }

            return strRtn;
        }

        /// <summary>
        /// 清空
        /// </summary>
        /// <param name="vipNo">会员卡号</param>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0：成功、非0：失败加失败原因</returns>
        public string BlankOut(string vipNo, string isRinging)
        {
            string strRtn = string.Empty;
            try
            {
                int i = -1;

                byte[] cardData = new byte[16];
                string strCardVipNo = null;
                // Authenticates with RwPass, the key MakCard passed as keyA.
                Init(0);

                // Reads block 8 and throws unless the stored number matches vipNo, so nothing is
                // changed on a different card.
                i = lf_read(_hDev, 8, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                strCardVipNo = Encoding.Default.GetString(cardData);
                strCardVipNo = strCardVipNo.TrimEnd('\0');

                if (!strCardVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("写的卡号与卡的卡号不一致，不能修改!");
                }

                // 卡初始化
                i = lf_changeb3Ex(_hDev, 2, _mcContext.SParam.BaseRwPass, 0, 0, 0, 01, 0, _mcContext.SParam.RwPass);
                // Keys are changed before any block is cleared, with BaseRwPass as keyA and RwPass
                // as keyB, the reverse of MakCard's arguments. If a block write below fails, the
                // new keys are already on the card.
                if (i != 0)
                {
                    throw new ApplicationException("还原出厂读写密码失败!");
                }

                // 卡数据清空,密码，卡号，余额为0
                cardData = new byte[16];
                // One zero-filled buffer is written to blocks 8, 9 and 10 in that order, with no
                // lf_check_write. Afterwards ReadVipNo and ReadVipPwd return empty text.
                i = lf_write(_hDev, 08, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }

                i = lf_write(_hDev, 09, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }

                i = lf_write(_hDev, 10, cardData);
                if (i != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }

                if (isRinging == "1") { Ringing(10); }
                strRtn = "0";
            }
            catch (ApplicationException exc)
            {
                if (isRinging == "1") { Ringing(50); }
                StringBuilder strbld = new StringBuilder();
                strbld.Append("失败#");
                strbld.Append(exc.Message);
                strRtn = strbld.ToString();
            }
            catch (Exception exc)
            {
                strRtn = "失败#发生异常";
                LogWriter.WriteErrLog(exc);
            }
            finally
            {
                try
                {
                    lf_reset(_hDev, 10);
                    lf_exit(_hDev);
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }

            return strRtn;
        }

        /// <summary>
        /// 耗材刷卡器成功密码
        /// </summary>
        /// <param name="isRinging">声音标志:1-响声</param>
        /// <returns>返回值格式：0：成功、非0：失败加失败原因</returns>
        public string SetIcrwPass(string isRinging)
        {
            // Returns "0" without opening the reader or touching _hDev.
            return "0";
        }

        /// <summary>
        /// 读取卡键盘密文数据输入
        /// </summary>
        /// <param name="input">输入的明文内容</param>
        /// <param name="length">输入长度</param>
        /// <returns>成功为空，否则返回错误的提示信息</returns>
        public string GetKeyboardInput(ref string input, int length)
        {
            // Returns the empty string, which the documented contract treats as success, and
            // leaves input unchanged.
            return string.Empty;
        }
    }
}
