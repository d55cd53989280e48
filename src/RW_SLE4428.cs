/*
 * Reads and writes a member's card number, balance and password on a 4428-type memory card through
 * native reader functions, and prepares cards so later reads pass a card check. The number,
 * password and balance live in 32-byte encrypted fields at offsets 32, 64 and 96. A 7-byte marker
 * area at offset 128 and a 2-byte code gate access to them. Most operations open the reader with
 * auto_init, using the port and baud rate from the shared McContext settings, and then run
 * of_check_icrw_pass; a card that is neither blank nor marked may be converted by
 * of_convert_icrw_pass after the user agrees. They then do one srd_4428 or swr_4428 and release
 * the device with ic_exit. ApplicationException failures become a "失败#" result string, and other
 * exceptions are logged and reported generically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MemoryCard
{
    /// <summary>
    /// RwBase implementation of ICardRW for this card type. It keeps no per-card state between
    /// calls, because each operation opens and releases its own device handle.
    /// </summary>
    class RW_SLE4428 : RwBase, ICardRW
    {
        /// <summary>
        /// The code treats a negative return as failure; otherwise the value is used as the device
        /// handle passed to every other native call.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "auto_init",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int auto_init(int port, int baud);

        /// <summary>
        /// Fills r_string with len bytes read from the card at offset. Every caller treats a
        /// nonzero return as a failed read.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "srd_4428")]
        public static extern int srd_4428(int icdev, short offset, short len, StringBuilder r_string);

        [DllImport("MWIC_32.dll", EntryPoint = "setsc_md",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int setsc_md(int icdev, int mode);

        [DllImport("MWIC_32.dll", EntryPoint = "get_status",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern short get_status(int icdev, ref int state);

        /// <summary>
        /// Releases the device handle. Each operation calls it before throwing and again on
        /// success, so the reader is not left open between operations.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "ic_exit",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int ic_exit(int icdev);

        /// <summary>
        /// Sounds the reader's buzzer. The code always passes 20, and only on failure paths.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "dv_beep",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int dv_beep(int icdev, int time);

        /// <summary>
        /// Writes len bytes from data at offset. All shown writes pass byte arrays produced by
        /// Encoding.Default and bind to this overload.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "swr_4428",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int swr_4428(int icdev, int offset, int len, byte[] data);


        /// <summary>
        /// Presents a 2-byte code built by asc_hex. A nonzero return is reported as a password
        /// verification failure.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "csc_4428",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Auto)]
        public static extern Int16 csc_4428(int icdev, int len,
            [MarshalAs(UnmanagedType.LPArray)] byte[] p_string);

        /// <summary>
        /// Callers pass four hex characters in asc, a 2-byte output buffer and le of 2, and ignore
        /// the returned flag.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "asc_hex",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 asc_hex(StringBuilder asc, byte[] hex, long le);
        /// <summary>
        /// Reads the card's remaining attempt counter. Callers warn the user and offer to stop when
        /// it is below 8.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "rsct_4428",
            ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int rsct_4428(int icdev, out int counter);
        /// <summary>
        /// Powers the card. Only SetIcrwPass calls it, before its first read.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "turn_on")]
        public static extern int turn_on(int icdev);
        [DllImport("MWIC_32.dll", EntryPoint = "turn_off")]
        public static extern int turn_off(int icdev);

        /// <summary>
        /// Writes a new 2-byte code. It is only called right after csc_4428 accepted the current
        /// code.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "wsc_4428")]
        public static extern int wsc_4428(int icdev, int len,
            [MarshalAs(UnmanagedType.LPArray)] byte[] w_string);
        /// <summary>
        /// Text overload of the same entry point. Because the shown callers pass byte[] and an int
        /// handle, C# overload resolution picks the byte[] version above.
        /// </summary>
        [DllImport("MWIC_32.dll", EntryPoint = "swr_4428")]
        public static extern int swr_4428(Int64 icdev, int offset, int len, StringBuilder w_string);


        /// <summary>
        /// Shared settings source for RWPort, RWBaudRate and SLE4442RwPass, fetched once per
        /// instance.
        /// </summary>
        McContext _mcContext = McContext.GetMcContext();

        #region ICardRW 成员

        /// <summary>
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="vipNo"></param>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            // Ends as "0" on success or "失败#" plus a reason. The caller splits on '#' to show the
            // reason.
            string errCode = string.Empty;
            vipNo = string.Empty;
            int icd;
            try
            {
                // Opens the reader and runs the card check. Any failure there surfaces as
                // ApplicationException and reaches the first catch below.
                icd = getcardInfo();
                // Capacity 33 holds the 32 data bytes plus a terminator.
                StringBuilder rdstu = new StringBuilder(33);
                // Offset 32 is the card-number field written by WriteVipNo.
                if (srd_4428(icd, 32, 32, rdstu) != 0)
                {
                    // The handle is released before throwing, so the catch block does not need to
                    // close it.
                    dv_beep(icd, 20);
                    string msg = icd.ToString() + ",读卡号失败";
                    ic_exit(icd);
                    throw new ApplicationException(msg);
                }

                string temStr = rdstu.ToString();
                // Twenty-four 0xFF bytes. If the field contains this run, decoded with the system
                // code page, or starts with the CYDEVO text that SetIcrwPass writes at offset 32,
                // the number is read as empty.
                byte[] blankBytes = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff
        , 0xff, 0xff, 0xff, 0xff, 0xff, 0xff
        , 0xff, 0xff, 0xff, 0xff, 0xff, 0xff
        , 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                string blankText = Encoding.Default.GetString(blankBytes);
                if (temStr.IndexOf(blankText) >= 0 || temStr.IndexOf("CYDEVO") == 0)
                {
                    temStr = "";
                }

                // Cuts at the first NUL. When the NUL is at index 0 the guard skips the cut, and
                // the TrimEnd below only strips trailing NULs; for example "AB\0\0" becomes "AB".
                int len = temStr.IndexOf('\0');
                if (len > 0)
                {
                    temStr = temStr.Substring(0, len);
                }
                temStr = temStr.TrimEnd(new char[] { '\0' });
                if (temStr.Length >= 32) temStr = temStr.Substring(0, 32);
                // Decrypt reverses the Encrypt done on write. The removal on the next line drops
                // the final "/" appended by WriteVipNo.
                temStr = StringHelper.Decrypt(temStr).Trim();
                if (temStr.Length > 0) temStr = temStr.Remove(temStr.Length - 1);
                // Trims the padding spaces left before the "/". For example, "12345" was written
                // as "12345", 26 spaces and "/"; after Decrypt, Trim and the removal it is "12345"
                // plus 26 spaces, and this line yields "12345". Values longer than 32 characters
                // keep their first 32.
                temStr = temStr.PadLeft(32).Substring(0, 32).Trim();
                ic_exit(icd);
                vipNo = temStr;
                errCode = "0";
            }
            catch (ApplicationException e1)
            {
                // Only ApplicationException messages reach the caller. They carry the device
                // number or native return code where the throw site added one.
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(e1.Message);
                errCode = sb.ToString();
            }
            catch (Exception e2)
            {
                // Unexpected exceptions are logged in full, and the caller gets only a generic
                // message.
                errCode = "失败#发生异常";
                LogWriter.WriteErrLog(e2);
            }
            return errCode;
        }
        /// <summary>
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="vipAmt"></param>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            string errCode = string.Empty;
            vipAmt = string.Empty;
            int icd;
            try
            {
                // Same open and card-check path as ReadVipNo.
                icd = getcardInfo();
                StringBuilder rdstu = new StringBuilder(33);
                // Offset 96 is the balance field written by WriteVipAmt.
                if (srd_4428(icd, 96, 32, rdstu) != 0)
                {
                    dv_beep(icd, 20);
                    string msg = icd.ToString() + ",读卡余额失败";
                    ic_exit(icd);
                    throw new ApplicationException(msg);
                }
                string temStr = rdstu.ToString();
                int len = temStr.IndexOf('\0');
                if (len > 0)
                {
                    temStr = temStr.Substring(0, len);
                }
                temStr = temStr.TrimEnd(new char[] { '\0' });
                // Limits the text to 32 characters before decryption, matching the field size.
                if (temStr.Length > 32) temStr = temStr.Substring(0, 32);
                string tstr = StringHelper.Decrypt(temStr).Trim();
                // Drops the trailing "/" added on write, then trims the padding spaces.
                if (tstr.Length > 0) tstr = tstr.Remove(tstr.Length - 1).Trim();
                decimal tmon = 0;
                // If the text does not parse in the current culture, vipAmt stays empty but the
                // result is still "0". For example, "150.50" round-trips through decimal as
                // "150.50", since decimal keeps its scale.
                if (decimal.TryParse(tstr, out tmon))
                {
                    vipAmt = tmon.ToString();
                }
                ic_exit(icd);
                errCode = "0";
            }
            catch (ApplicationException e1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(e1.Message);
                errCode = sb.ToString();
            }
            catch (Exception e2)
            {
                errCode = "失败#发生异常";
                LogWriter.WriteErrLog(e2);
            }
            return errCode;
        }
        /// <summary>
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="vipPwd"></param>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            string errCode = string.Empty;
            vipPwd = string.Empty;
            int icd;
            try
            {
                icd = getcardInfo();
                StringBuilder rdstu = new StringBuilder(33);
                // Offset 64 is the password field written by WriteVipPwd. The error thrown on a
                // failed read carries no device number.
                if (srd_4428(icd, 64, 32, rdstu) != 0)
                {
                    dv_beep(icd, 20);
                    ic_exit(icd);
                    throw new ApplicationException("读密码失败!");
                }

                string temStr = rdstu.ToString();
                int len = temStr.IndexOf('\0');
                if (len > 0)
                {
                    temStr = temStr.Substring(0, len);
                }
                temStr = temStr.TrimEnd(new char[] { '\0' });
                if (temStr.Length > 32) temStr = temStr.Substring(0, 32);
                // Same decode as the card number: decrypt, trim, drop the "/" terminator, then
                // strip the padding.
                temStr = StringHelper.Decrypt(temStr).Trim();
                if (temStr.Length > 0) temStr = temStr.Remove(temStr.Length - 1);
                temStr = temStr.PadLeft(32).Substring(0, 32).Trim();
                ic_exit(icd);
                vipPwd = temStr;
                errCode = "0";
            }
            catch (ApplicationException e1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(e1.Message);
                errCode = sb.ToString();
            }
            catch (Exception e2)
            {
                errCode = "失败#发生异常";
                LogWriter.WriteErrLog(e2);
            }
            return errCode;
        }
        /// <summary>
        /// 写卡
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="vipNo"></param>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            string errCode = string.Empty;

            try
            {
                // Opens the reader and runs the card check before any write, so writes only reach
                // cards that pass of_check_icrw_pass.
                int icd = getcardInfo();
                // Builds exactly 32 plain characters for a number of up to 31 characters; "A1"
                // becomes "A1", 29 spaces and "/". A null vipNo throws NullReferenceException,
                // which the generic catch logs.
                string temStr = vipNo.PadRight(31) + "/";
                temStr = StringHelper.Encrypt(temStr);
                byte[] wdstu = Encoding.Default.GetBytes(temStr);
                // Writes 32 bytes at offset 32. The failure message carries the native return code
                // rather than the device number.
                int ret = swr_4428(icd, 32, 32, wdstu);
                if (ret != 0)
                {
                    dv_beep(icd, 20);
                    string msg = ret.ToString() + ",写卡号失败";
                    ic_exit(icd);
                    throw new ApplicationException(msg);
                }
                ic_exit(icd);
                errCode = "0";
            }
            catch (ApplicationException e1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(e1.Message);
                errCode = sb.ToString();
            }
            catch (Exception e2)
            {
                errCode = "失败#发生异常";
                LogWriter.WriteErrLog(e2);
            }
            return errCode;
        }
        /// <summary>
        /// 写卡
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="vipNo"></param>
        /// <param name="vipAmt"></param>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            string errCode = string.Empty;
            string newVipNo, num2;
            decimal money;
            // After auto_init, ret holds the device handle used by every later call in this
            // method.
            int ret = int.MinValue;
            Int16 port;
            int baudRate;
            string errMsg;
            try
            {
                money = vipAmt;
                newVipNo = vipNo;
                // A negative port means the reader interface has not been configured, so nothing
                // is opened.
                port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
                if (port < 0) throw new ApplicationException("读写器参数不正确,请先设置读卡器的接口数据!");
                baudRate = _mcContext.SParam.RWBaudRate;
                // Opens and checks the reader directly, following the same steps as getcardInfo.
                ret = auto_init(port, baudRate);
                if (ret < 0)
                {
                    ic_exit(ret);
                    errMsg = ret.ToString() + ",初始化读写器失败!";
                    throw new ApplicationException(errMsg);
                }
                if (!of_check_icrw_pass(ret))
                {
                    ic_exit(ret);
                    errMsg = ret.ToString() + ",初始化读写器失败!";
                    throw new ApplicationException(errMsg);
                }

                StringBuilder st1 = new StringBuilder(33);
                // Re-reads the card number so the balance is written only to the card being topped
                // up.
                if (srd_4428(ret, 32, 32, st1) != 0)
                {
                    dv_beep(ret, 20);
                    ic_exit(ret);
                    throw new ApplicationException("读卡号失败!不能写卡!");
                }

                num2 = st1.ToString();
                int len = num2.IndexOf('\0');
                if (len > 0)
                {
                    num2 = num2.Substring(0, len);
                }
                num2 = num2.TrimEnd(new char[] { '\0' });
                if (num2.Length >= 32) num2 = num2.Substring(0, 32);
                num2 = StringHelper.Decrypt(num2).Trim();
                if (num2.Length > 0) num2 = num2.Remove(num2.Length - 1).Trim();
                num2 = num2.PadLeft(32).Substring(0, 32).Trim();
                // The decoded number must equal vipNo exactly. On a mismatch the text after "|" is
                // the number actually read, so the caller can show it.
                if (num2 != newVipNo)
                {
                    dv_beep(ret, 20);
                    ic_exit(ret);
                    throw new ApplicationException("读出的卡号和当前充值的卡号不一致,不能写卡!|" + num2);
                }

                // Formats the balance with decimal.ToString in the current culture; for example
                // 150.5m becomes "150.5", then 27 spaces and "/", before encryption.
                newVipNo = money.ToString();
                newVipNo = newVipNo.PadRight(31) + "/";
                newVipNo = StringHelper.Encrypt(newVipNo);
                byte[] wsct = Encoding.Default.GetBytes(newVipNo);
                // Offset 96 is the balance field that ReadVipAmt decodes.
                if (swr_4428(ret, 96, 32, wsct) != 0)
                {
                    dv_beep(ret, 20);
                    ic_exit(ret);
                    throw new ApplicationException("写卡金额失败!");
                }
                ic_exit(ret);
                errCode = "0";
            }
            catch (ApplicationException e1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(e1.Message);
                errCode = sb.ToString();
            }
            catch (Exception e2)
            {
                errCode = "失败#发生异常";
                LogWriter.WriteErrLog(e2);
            }
            return errCode;
        }
        /// <summary>
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="vipNo"></param>
        /// <param name="vipPwd"></param>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            string errCode = string.Empty;
            int icd;
            try
            {
                icd = getcardInfo();

                StringBuilder st1 = new StringBuilder(33);
                // Reads the card number first, so the password is written only to the card
                // matching vipNo.
                if (srd_4428(icd, 32, 32, st1) != 0)
                {
                    dv_beep(icd, 20);
                    ic_exit(icd);
                    throw new ApplicationException("读卡号失败!不能写卡!");
                }

                string num2 = st1.ToString();
                // Also truncates to 32 characters before the NUL cut. The later length check then
                // only matters when the cut leaves more than 32 characters.
                if (num2.Length >= 32) num2 = num2.Substring(0, 32);
                int len = num2.IndexOf('\0');
                if (len > 0)
                {
                    num2 = num2.Substring(0, len);
                }
                num2 = num2.TrimEnd(new char[] { '\0' });
                if (num2.Length > 32) num2 = num2.Substring(0, 32);
                num2 = StringHelper.Decrypt(num2).Trim();
                if (num2.Length > 0) num2 = num2.Remove(num2.Length - 1);
                num2 = num2.PadLeft(32).Substring(0, 32).Trim();
                // The mismatch message ends with "p|" and the number read, which marks it as
                // coming from the password write.
                if (num2 != vipNo)
                {
                    dv_beep(icd, 20);
                    ic_exit(icd);
                    throw new ApplicationException("读出的卡号和当前充值的卡号不一致,不能写卡!p|" + num2);
                }

                // Uses the same 31-character pad and "/" terminator as the other fields, so
                // ReadVipPwd can decode it.
                string temStr = vipPwd.PadRight(31) + "/";
                temStr = StringHelper.Encrypt(temStr);
                byte[] wst = Encoding.Default.GetBytes(temStr);
                int ret;
                // Writes 32 bytes at offset 64 and reports the native return code on failure.
                if ((ret = swr_4428(icd, 64, 32, wst)) != 0)
                {
                    dv_beep(icd, 20);
                    string msg = ret.ToString() + ",初始化读写器失败";
                    ic_exit(icd);
                    throw new ApplicationException(msg);
                }
                ic_exit(icd);
                errCode = "0";
            }
            catch (ApplicationException e1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(e1.Message);
                errCode = sb.ToString();
            }
            catch (Exception e2)
            {
                errCode = "失败#发生异常";
                LogWriter.WriteErrLog(e2);
            }
            return errCode;
        }
        /// <summary>
        /// 发卡(临时写卡标识)
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string MakCard(string isRinging)
        {
            // Reports success without touching the card.
            return "0";
        }
        /// <summary>
        /// 设置IC卡操作密码
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string SetIcrwPass(string isRinging)
        {
            string errCode = string.Empty;
            // Int32.MinValue marks "no handle yet". The catch and finally blocks test it before
            // beeping or calling ic_exit.
            int icd = Int32.MinValue;
            try
            {
                // The configured value is stored encrypted and decrypted below; a null setting
                // becomes an empty string first.
                string pass = _mcContext.SParam.SLE4442RwPass;
                int counter;
                Int16 shortFlag;
                Int16 port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
                if (port < 0) throw new ApplicationException("读写器参数不正确,请先设置读卡器的接口数据!");
                int baudRate = _mcContext.SParam.RWBaudRate;
                // Unlike getcardInfo, no card check runs here, because this method prepares cards
                // that may not pass it yet.
                icd = auto_init(port, baudRate);
                if (icd < 0)
                {
                    throw new ApplicationException("初始化读卡器接口失败!");
                }

                pass = pass ?? "";
                pass = StringHelper.Decrypt(pass);

                //卡上电复位
                if (turn_on(icd) != 0)
                {
                    // Powering the card must succeed before the marker area is read.
                    throw new ApplicationException("上电失败!");
                }

                //判断是否发行过卡

                StringBuilder st1 = new StringBuilder();
                // Reads 7 bytes of the marker area at offset 128 to decide whether the card may be
                // set up.
                if (srd_4428(icd, (128), 7, st1) != 0)
                {
                    throw new ApplicationException("读卡数据失败!不能写卡!");
                }

                string num2 = st1.ToString();
                if (num2.Length > 7) num2 = num2.Substring(0, 7);
                byte[] blankBytes = { 0xff, 0xff, 0xff, 0xff };
                // Because && binds tighter than ||, the card is accepted in two cases. The first
                // is when the area contains four 0xFF bytes and the configured value is empty or
                // "FFFF". The second is when it equals "CYDEVO" and the configured value has 4
                // characters.
                if ((st1.ToString().IndexOf(Encoding.Default.GetString(blankBytes)) >= 0
                    && (pass == "" || pass == "FFFF"))
                    || st1.ToString() == "CYDEVO" && pass.Length == 4
                  )
                {
                    //是空卡或已是当前系统卡 不操作
                }
                else
                {
                    // A marked card with no configured value gets a specific message; every other
                    // rejected card gets the generic one.
                    if (st1.ToString() == "CYDEVO" && pass.Length == 0)
                    {
                        throw new ApplicationException("未在后台数据库中设置IC卡标识，请设置后再继续！");
                    }
                    else
                    {
                        throw new ApplicationException("已发卡或是不合法卡！请换卡");
                    }
                }

                // A negative return means the counter could not be read, and nothing has been
                // written yet.
                if (rsct_4428(icd, out counter) < 0)
                {
                    throw new ApplicationException("读密码计数器失败!不能写卡!");
                }
                // Asks the user whether to continue; answering No aborts before any code is
                // presented.
                if (counter < 8)
                {
                    DialogResult dltREt = MessageBox.Show("你的IC卡操作密码尝试次数只有"
                        + counter.ToString() + "次,少于正常的8次。\r\n可能是在其它设备上被错误读写。\r\n多次尝试不正确的密码可能导致IC卡报废。\r\n是否继续？",
                        "提示", MessageBoxButtons.YesNo);
                    if (dltREt == DialogResult.No)
                    {
                        throw new ApplicationException("取消写卡!");
                    }
                }

                // With nothing configured, "FFFF" is the code presented to the card.
                if (pass.Length == 0)
                    pass = "FFFF";
                StringBuilder asc = new StringBuilder();
                asc.Append(pass);
                byte[] as1 = new byte[2];
                // Converts the four hex characters into the 2-byte form csc_4428 expects.
                shortFlag = asc_hex(asc, as1, 2);
                byte[] sc = as1;
                if (csc_4428(icd, 2, sc) != 0)
                {
                    throw new ApplicationException("密码校验失败! 请确认后台数据库中的IC卡标识设置正确");
                }

                // After verification, the fixed value 3624 is written as the card's new code.
                // of_check_icrw_pass presents that same value on later operations.
                asc.Remove(0, asc.Length);
                asc.Append("3624");
                // The buffer is cleared so no byte of the previous code remains if the conversion
                // writes fewer bytes.
                Array.Clear(as1, 0, as1.Length);
                shortFlag = asc_hex(asc, as1, 2);
                if (wsc_4428(icd, 2, as1) != 0)
                {
                    throw new ApplicationException("改密码失败!");
                }

                // Writes "CYDEVO" plus a NUL, 7 bytes, at offset 32. ReadVipNo treats a field
                // starting with CYDEVO as an empty card number.
                st1.Remove(0, st1.Length);
                st1.Append("CYDEVO\0");
                byte[] markerBytes = Encoding.Default.GetBytes(st1.ToString());
                if (swr_4428(icd, 32, 7, markerBytes) != 0)
                {
                    throw new ApplicationException("写卡失败!");
                }

                errCode = "0";
            }
            catch (ApplicationException e1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(e1.Message);
                errCode = sb.ToString();
                // Beeps only when a handle was obtained. A failed auto_init leaves icd negative,
                // not Int32.MinValue, so it still beeps there.
                if (icd != Int32.MinValue)
                {
                    dv_beep(icd, 20);
                }
            }
            catch (Exception e2)
            {
                errCode = "失败#发生异常";
                LogWriter.WriteErrLog(e2);
            }
            finally
            {
                // Releases the handle on every path, including success. Errors from ic_exit are
                // swallowed so they cannot replace the result string.
                try
                {
                    if (icd != Int32.MinValue)
                    {
                        ic_exit(icd);
                    }
                }
                catch (Exception) { }
            }

            return errCode;
        }
        /// <summary>
        /// 废弃卡
        /// 返回字符串：0成功|失败#
        /// </summary>
        /// <param name="vipNo"></param>
        /// <param name="isRinging">1-响铃 0-不响</param>
        /// <returns></returns>
        public string BlankOut(string vipNo, string isRinging)
        {
            // This card type always reports that voiding a card is unsupported.
            return "失败#不支持废弃卡功能";
        }

        /// <summary>
        /// Returns an open handle that has passed of_check_icrw_pass; the caller must release it
        /// with ic_exit. Every failure throws ApplicationException, and a user refusal inside the
        /// check also surfaces as a thrown failure.
        /// </summary>
        private int getcardInfo()
        {
            string errMsg;

            Int16 port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            // A negative port means the reader settings are missing.
            if (port < 0) throw new ApplicationException("读写器参数未初始!");
            int icd = -1;
            int baudRate = _mcContext.SParam.RWBaudRate;
            icd = auto_init(port, baudRate);
            // auto_init signals failure with a negative value, which is also embedded in the
            // message.
            if (icd < 0)
            {
                ic_exit(icd);
                errMsg = icd.ToString() + ",初始读写器失败!";
                throw new ApplicationException(errMsg);
            }

            // A false result means the user declined a prompt. The message then shows the handle
            // number.
            if (!of_check_icrw_pass(icd))
            {
                ic_exit(icd);
                errMsg = icd.ToString() + ",初始读写器失败!";
                throw new ApplicationException(errMsg);
            }
            return icd;
        }

        /// <summary>
        /// Returns true once the card accepts the code built from 3624, or once a conversion
        /// completes. It returns false when the user declines a prompt, and throws on read, counter
        /// or verification failures. It may show up to two Yes/No dialogs.
        /// </summary>
        private bool of_check_icrw_pass(int icdev)
        {
            StringBuilder st1 = new StringBuilder();
            // Reads the 7-byte marker area at offset 128. This is the area that
            // of_convert_icrw_pass marks.
            if (srd_4428(icdev, 128, 7, st1) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!不能写卡!");
            }

            string num2 = st1.ToString();
            if (num2.Length >= 7)
            {
                num2 = num2.Substring(0, 7);
            }
            // Seven 0xFF bytes. A marker area containing them, or equal to CYDEVO, skips the
            // conversion prompt and goes straight to code verification.
            byte[] blankBytes = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            if (num2 != "CYDEVO"
                && num2.IndexOf(Encoding.Default.GetString(blankBytes)) < 0
                )
            {
                // Any other marker content offers conversion, and the conversion result becomes
                // this method's result.
                DialogResult dltREt = MessageBox.Show("你的IC卡是新卡或是老版本系统发放的\r\n"
                    + "如是老卡请确认是否将其转为当前系统发放的卡？\r\n"
                    + "注意：一经转换将不能再在原系统中使用，否则可能导致IC卡报废。\r\n是否继续？",
                    "提示", MessageBoxButtons.YesNo);
                if (dltREt == DialogResult.No)
                {
                    ic_exit(icdev);
                    return false;
                }
                else
                {
                    return of_convert_icrw_pass(icdev);

                }
            }

            // The counter is checked before presenting a code, so the user can stop before using
            // up an attempt.
            int counter = 0;
            if (rsct_4428(icdev, out counter) < 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("读密码计数器失败!");
            }
            if (counter < 8)
            {
                DialogResult dltREt = MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString()
                    + "次,少于正常的8次。\r\n可能是在其它设备上被错误读写。\r\n多次尝试不正确的密码可能导致IC卡报废。\r\n是否继续？",
                    "提示", MessageBoxButtons.YesNo);
                if (dltREt == DialogResult.No)
                {
                    ic_exit(icdev);
                    return false;
                }
            }

            StringBuilder asc = new StringBuilder();
            // Builds the code that SetIcrwPass and of_convert_icrw_pass write, and presents it to
            // the card.
            asc.Append("3624");
            byte[] as1 = new byte[2];
            Int16 shortFlag = asc_hex(asc, as1, 2);
            byte[] sc = as1;
            // A rejected code throws after releasing the handle.
            if (csc_4428(icdev, 2, sc) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("密码校验失败! 非法卡!");
            }
            return true;
        }

        /// <summary>
        /// Converts a card that already holds data: it presents "FFFF", replaces the code with 3624
        /// and writes CYDEVO into the marker area. It returns true when done and false when the
        /// user declines at the counter warning.
        /// </summary>
        private bool of_convert_icrw_pass(int icdev)
        {
            byte[] blankBytes = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

            StringBuilder st1 = new StringBuilder();
            if (srd_4428(icdev, (128), 7, st1) != 0)
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!不能写卡!");
            }
            // A card already marked at offset 128 needs no conversion and is rejected.
            if (st1.ToString().Trim() == "CYDEVO")
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("这已经是当前系统发放的卡，无需转换，请换卡！");
            }
            st1.Remove(0, st1.Length);

            // Reads the start of the card-number field at offset 32 to make sure the card actually
            // holds data.
            if (srd_4428(icdev, (32), 7, st1) != 0)
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!不能写卡!");
            }

            // A field containing the 0xFF run or starting with CYDEVO counts as blank, and blank
            // cards are not converted.
            if (st1.ToString().IndexOf(Encoding.Default.GetString(blankBytes)) >= 0
                || st1.ToString().IndexOf("CYDEVO") == 0)
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("空卡不能转换，请换卡！");
            }

            int counter = 0;
            if (rsct_4428(icdev, out counter) < 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("读密码计数器失败!");
            }
            if (counter < 8)
            {
                DialogResult dltREt = MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString()
                    + "次,少于正常的8次。\r\n可能是在其它设备上被错误读写。\r\n多次尝试不正确的密码可能导致IC卡报废。\r\n是否继续？",
                    "提示", MessageBoxButtons.YesNo);
                if (dltREt == DialogResult.No)
                {
                    ic_exit(icdev);
                    return false;
                }
            }

            StringBuilder asc = new StringBuilder();
            // A card being converted must accept "FFFF"; otherwise verification fails and nothing
            // is changed.
            asc.Append("FFFF");
            byte[] as1 = new byte[2];
            Int16 shortFlag = asc_hex(asc, as1, 2);
            byte[] sc = as1;
            if (csc_4428(icdev, 2, sc) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("密码校验失败! 请确认后台数据库中的IC卡标识设置正确!");
            }

            asc.Remove(0, asc.Length);
            asc.Append("3624");
            // Clears the buffer before converting the new code, as in SetIcrwPass.
            Array.Clear(as1, 0, as1.Length);
            shortFlag = asc_hex(asc, as1, 2);
            if (wsc_4428(icdev, 2, as1) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("改密码失败!");
            }
            st1.Remove(0, st1.Length);
            st1.Append("CYDEVO\0");
            byte[] markerBytes = Encoding.Default.GetBytes(st1.ToString());
            // The marker goes to offset 128, which is where of_check_icrw_pass looks for it on
            // later operations.
            if (swr_4428(icdev, (128), 7, markerBytes) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("写卡失败!");
            }
            return true;
        }

        /// <summary>
        /// Returns 0 without touching the reader.
        /// </summary>
        internal override uint Init(int pwdType)
        {
            return 0;
        }

        /// <summary>
        /// Does nothing. The failure beeps elsewhere call dv_beep directly.
        /// </summary>
        internal override void Ringing(int time)
        {
        }

        #endregion

        #region ICardRW 成员
        /// <summary>
        /// Keyboard input is not supported by this reader class. It returns an empty string and
        /// leaves input unchanged.
        /// </summary>
        public string GetKeyboardInput(ref string input, int length)
        {
            return string.Empty;
        }
        #endregion
    }
}
