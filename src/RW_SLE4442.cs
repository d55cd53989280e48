/*
 * Reads and writes member card records on an SLE4442 memory card through a reader driven by the
 * native Mwic_32 library, for the ICardRW interface. Each operation opens the reader with
 * auto_init, using the port and baud rate from the shared context. Most do this through
 * getcardInfo, which also runs of_check_icrw_pass to present the card's security code; the
 * operation then reads or writes one 32-byte record and releases the handle with ic_exit. Card
 * number, password and balance sit at offsets 32, 64 and 96, each stored as the value padded to 31
 * characters plus a trailing "/" and passed through StringHelper.Encrypt. A 7-byte area at offset
 * 128 holds either 0xFF bytes or the "CYDEVO" marker, which the checks use to tell card states
 * apart. Most public methods return "0" on success and a "失败#"-prefixed message on failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace MemoryCard
{
    internal class RW_SLE4442 : RwBase, ICardRW
    {
        /// <summary>
        /// Shared context that supplies SParam: the reader port (RWPort), baud rate (RWBaudRate)
        /// and the configured card code (SLE4442RwPass) that every device open and SetIcrwPass
        /// depend on.
        /// </summary>
        private McContext _mcContext = McContext.GetMcContext();

        #region dll接口定义

        /// <summary>
        /// Opens the reader and returns a device handle; the callers treat any negative return as
        /// failure.
        /// </summary>
        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static int auto_init(int port, int baud);//初始化设备(状态检测)

        /// <summary>
        /// Reads len bytes starting at offset into r_string; callers size the builder at 33 for
        /// 32-byte reads and treat any nonzero return as failure.
        /// </summary>
        [DllImport("Mwic_32.dll")]
        public extern static int srd_4442(int icdev, short offset, short len, StringBuilder r_string);//从sle4442卡的指定开始位置开始读取指定长度的内容

        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static int setsc_md(int icdev, int mode);//设置sle4442卡进入不同的状态

        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static short get_status(int icdev, ref int state);//取设备状态

        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static int ic_exit(int icdev);//释放设备(并切断天线电源

        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static int dv_beep(int icdev, int time);// time以10毫秒为单位(11-512)

        /// <summary>
        /// Writes len bytes from data starting at offset; nonzero means failure. The declaration
        /// below binds the same native entry point with explicit array marshalling.
        /// </summary>
        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static int swr_4442(int icdev, int offset, int len, byte[] data); //写SLE4442卡从指定地址开始顺序写指定长度的指定值

        /// <summary>
        /// Presents a len-byte security code to the card; a nonzero result means the code was
        /// rejected.
        /// </summary>
        [DllImport("Mwic_32.dll", CharSet = CharSet.Auto, ExactSpelling = true, SetLastError = true)]
        public static extern short csc_4442(int icdev, int len, [MarshalAs(UnmanagedType.LPArray)] Byte[] p_string);

        /// <summary>
        /// Converts the ASCII hex text in asc into raw bytes in hex; for example, six hex
        /// characters with le = 3 fill the 3-byte buffer the callers allocate.
        /// </summary>
        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static short asc_hex(StringBuilder asc, byte[] hex, Int64 le);//从ASCII码串到十六进制串的转换

        /// <summary>
        /// Reads the card's remaining security-code attempt counter into counter; the callers treat
        /// a negative return as failure and a value below 3 as a warning sign.
        /// </summary>
        [DllImport("Mwic_32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public extern static int rsct_4442(int icdev, out int counter);//读sle4442卡内被校验次数

        /// <summary>
        /// Writes a new len-byte security code to the card; the callers only do this after a
        /// successful csc_4442 check.
        /// </summary>
        [DllImport("Mwic_32.dll", CharSet = CharSet.Auto, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int wsc_4442(int icdev, int len, [MarshalAs(UnmanagedType.LPArray)] Byte[] w_string);

        /// <summary>
        /// Second binding of the native swr_4442 entry point, with CharSet.Auto and an explicit
        /// LPArray marshal for the buffer; BlankOut, SetIcrwPass and of_convert_icrw_pass use this
        /// one.
        /// </summary>
        [DllImport("Mwic_32.dll", EntryPoint = "swr_4442", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int Swr_4442(int icdev, int offset, int len, [MarshalAs(UnmanagedType.LPArray)] Byte[] w_string);
        #endregion

        #region ICardRW 成员

        /// <summary>
        /// Reads the card number record at offset 32 and returns it in vipNo. Blank or marker-only
        /// data gives an empty number, still with "0".
        /// </summary>
        public string ReadVipNo(out string vipNo,string isRinging)
        {
            string retVal = string.Empty;
            vipNo = string.Empty;
            try
            {
                // Opens the reader and validates the card's security code; any failure surfaces as
                // an ApplicationException caught below.
                int icdev = getcardInfo();
                StringBuilder sbVipNo = new StringBuilder(33);
                // The handle is released before throwing, so the catch blocks below never call
                // ic_exit again.
                if (srd_4442(icdev, 32, 32, sbVipNo) != 0) //最大长度为32
                {
                    dv_beep(icdev, 20);
                    string msg = icdev.ToString() + ",读卡号失败!不能写卡!";
                    ic_exit(icdev);
                    throw new ApplicationException(msg);
                }
                string strVipNo = sbVipNo.ToString();
                // 24 bytes of 0xFF, decoded with the system ANSI code page for a text comparison
                // against the raw record.
                byte[] blankBytes = new Byte[24] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 };
                // A record with that run of 0xFF bytes anywhere, or one starting with the marker
                // text, is treated as holding no card number.
                if (strVipNo.IndexOf(Encoding.Default.GetString(blankBytes)) >= 0 || strVipNo.IndexOf("CYDEVO") == 0)
                {
                    strVipNo = "";
                }

                // Cuts at the first NUL character; a NUL at index 0 is not cut here and is instead
                // stripped by TrimEnd below.
                int strlen = strVipNo.IndexOf('\0');
                if (strlen > 0)
                {
                    strVipNo = strVipNo.Substring(0, strlen);
                }

                // new char[1] is an array holding a single '\0', so this removes only trailing NUL
                // characters.
                strVipNo = strVipNo.TrimEnd(new char[1]); //去除末尾空
                if (strVipNo.Length > 32)
                {
                    strVipNo = strVipNo.Substring(0, 32);
                }
                // Decryption runs on at most 32 characters, the size of one record.
                strVipNo = StringHelper.Decrypt(strVipNo).Trim();//解密

                // Drops the "/" terminator that WriteVipNo appends. For example, "A123" was stored
                // as "A123" + 27 spaces + "/", which comes back as "A123" + 27 spaces here.
                if (strVipNo.Length > 0)
                    strVipNo = strVipNo.Remove(strVipNo.Length - 1);//去除最后加的尾字符

                // Pads, truncates to 32 characters and trims, so the trailing spaces left from the
                // 31-character padding are removed; the worked "A123" example ends as "A123".
                strVipNo = strVipNo.PadLeft(32).Substring(0, 32).Trim();

                // Releases the device handle on success; failure paths above release it before
                // throwing.
                ic_exit(icdev);
                vipNo = strVipNo;
                retVal = "0";
            }
            catch (ApplicationException ae)
            {
                // ApplicationException messages are meant for the caller and are returned after
                // the "失败#" prefix; other exceptions are logged and get a fixed message.
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败#");
                sbMessage.Append(ae.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception e)
            {
                retVal = "失败#发生异常";
                LogWriter.WriteErrLog(e);
            }
            return retVal;
        }

        /// <summary>
        /// Reads the balance record at offset 96 and returns it as decimal text in vipAmt. If the
        /// decrypted text does not parse, vipAmt stays empty while the method still returns "0".
        /// </summary>
        public string ReadVipAmt(out string vipAmt,string isRinging)
        {
            string retVal = string.Empty;
            vipAmt = string.Empty;
            try
            {
                int icdev = getcardInfo();
                StringBuilder sbVipAmt = new StringBuilder(33);
                // Same 32-byte read as the other records, but from the balance offset 96.
                if (srd_4442(icdev, 96, 32, sbVipAmt) != 0) //最大长度为32
                {
                    dv_beep(icdev, 20);
                    string msg = icdev.ToString() + ",读卡余额失败!";
                    ic_exit(icdev);
                    throw new ApplicationException(msg);
                }
                string strVipAmt = sbVipAmt.ToString();

                int strlen = strVipAmt.IndexOf('\0');
                if (strlen > 0)
                {
                    strVipAmt = strVipAmt.Substring(0, strlen);
                }

                strVipAmt = strVipAmt.TrimEnd(new char[1]); //去除末尾空
                if (strVipAmt.Length > 32)
                {
                    strVipAmt = strVipAmt.Substring(0, 32);
                }
                // Same decode steps as ReadVipNo: decrypt, trim, drop the trailing "/" and trim
                // again. There is no blank or marker check here.
                string strVipAmt1 = StringHelper.Decrypt(strVipAmt).Trim();
                if (strVipAmt1.Length > 0)
                    strVipAmt1 = strVipAmt1.Remove(strVipAmt1.Length - 1).Trim();

                decimal amt;//转化为金额!
                // Round-trips through decimal with the current culture, which matches how
                // WriteVipAmt formats the value. "12.50" stays "12.50".
                if (decimal.TryParse(strVipAmt1, out amt))
                {
                    vipAmt = amt.ToString();
                }

                ic_exit(icdev);
                retVal = "0";
            }
            catch (ApplicationException ae)
            {
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败#");
                sbMessage.Append(ae.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception e)
            {
                retVal = "失败#发生异常";
                LogWriter.WriteErrLog(e);
            }
            return retVal;
        }

        /// <summary>
        /// Reads the password record at offset 64 into vipPwd, using the same decode steps as the
        /// card number.
        /// </summary>
        public string ReadVipPwd(out string vipPwd,string isRinging)
        {
            string retVal = string.Empty;
            vipPwd = string.Empty;
            try
            {
                int icdev = getcardInfo();
                StringBuilder sbVipPwd = new StringBuilder(33);
                // Failure message carries no device number, unlike the other read methods.
                if (srd_4442(icdev, 64, 32, sbVipPwd) != 0) //最大长度为32
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    throw new ApplicationException("读密码失败!");
                }
                string strVipPwd = sbVipPwd.ToString();

                int strlen = strVipPwd.IndexOf('\0');
                if (strlen > 0)
                {
                    strVipPwd = strVipPwd.Substring(0, strlen);
                }

                strVipPwd = strVipPwd.TrimEnd(new char[1]); //去除末尾空
                if (strVipPwd.Length > 32)
                {
                    strVipPwd = strVipPwd.Substring(0, 32);
                }
                // Decrypted, trimmed, then the "/" terminator added by WriteVipPwd is removed and
                // the result trimmed again.
                strVipPwd = StringHelper.Decrypt(strVipPwd).Trim();
                if (strVipPwd.Length > 0)
                    strVipPwd = strVipPwd.Remove(strVipPwd.Length - 1).Trim();

                ic_exit(icdev);

                vipPwd = strVipPwd;
                retVal = "0";
            }
            catch (ApplicationException ae)
            {
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败#");
                sbMessage.Append(ae.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception e)
            {
                retVal = "失败#发生异常";
                LogWriter.WriteErrLog(e);
            }
            return retVal;
        }

        /// <summary>
        /// Writes vipNo as the card number record at offset 32 without checking what the card
        /// currently holds.
        /// </summary>
        public string WriteVipNo(string vipNo,string isRinging)
        {
            string retVal = string.Empty;
            try
            {
                int icdev = getcardInfo();
                // Pads to 31 characters and appends "/" so the record is 32 characters before
                // encryption. A vipNo longer than 31 is not shortened.
                string strVip = vipNo.PadRight(31) + "/";
                strVip = StringHelper.Encrypt(strVip);
                // Bytes come from the system ANSI code page; the readers decode with the same
                // encoding.
                Byte[] dest = Encoding.Default.GetBytes(strVip);
                // The length passed is 32 whatever the size of dest.
                int ts = swr_4442(icdev, 32, 32, dest);
                if (ts != 0)
                {
                    dv_beep(icdev, 20);
                    string msg = ts.ToString() + ",写卡号失败";
                    ic_exit(icdev);
                    throw new ApplicationException(msg);
                }
                ic_exit(icdev);

                retVal = "0";
            }
            catch (ApplicationException ae)
            {
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败#");
                sbMessage.Append(ae.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception e)
            {
                retVal = "失败#发生异常";
                LogWriter.WriteErrLog(e);
            }
            return retVal;
        }

        /// <summary>
        /// Writes a new balance only after reading the card number back and confirming it equals
        /// vipNo, so a swapped card is not credited.
        /// </summary>
        public string WriteVipAmt(string vipNo, decimal vipAmt,string isRinging)
        {
            string retVal = string.Empty;
            try
            {
                // Opens the reader directly instead of through getcardInfo but performs the same
                // steps: port check, auto_init, then the security-code check.
                short port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
                if (port < 0)
                {
                    throw new ApplicationException("读写器参数不正确,请先设置读卡器的接口数据!");
                }
                int baud = _mcContext.SParam.RWBaudRate;
                // A negative handle means the reader could not be opened.
                int icdev = auto_init(port, baud);
                if (icdev < 0)
                {
                    ic_exit(icdev);
                    string msg = icdev.ToString() + ",初始读写器失败!";
                    throw new ApplicationException(msg);
                }
                // of_check_icrw_pass may show a dialog or convert the card; it returns false only
                // when the user declines, and throws on card errors.
                if (!of_check_icrw_pass(icdev))
                {
                    ic_exit(icdev);
                    string msg = icdev.ToString() + ",初始化读写器失败!";
                    throw new ApplicationException(msg);
                }

                //增强安全性,取出卡中的卡号    
                StringBuilder sbVipNo = new StringBuilder(33);
                // Reads the card number with the same decode steps as ReadVipNo, minus the blank
                // or marker check.
                if (srd_4442(icdev, 32, 32, sbVipNo) != 0)
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    throw new ApplicationException("读卡号失败!不能写卡!");
                }
                string strCheckNo = sbVipNo.ToString();
                int strlen = strCheckNo.IndexOf('\0');
                if (strlen > 0)
                {
                    strCheckNo = strCheckNo.Substring(0, strlen);
                }

                strCheckNo = strCheckNo.TrimEnd(new char[1]); //去除末尾空
                if (strCheckNo.Length > 32)
                {
                    strCheckNo = strCheckNo.Substring(0, 32);
                }
                strCheckNo = StringHelper.Decrypt(strCheckNo).Trim();
                if (strCheckNo.Length > 0)
                    strCheckNo = strCheckNo.Remove(strCheckNo.Length - 1).Trim();


                // Exact, case-sensitive comparison. The number read from the card is appended
                // after "|" in the message so the caller can show it.
                if (strCheckNo != vipNo)
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    throw new ApplicationException("读出的卡号和当前充值的卡号不一致,不能写卡!|"+strCheckNo);
                }


                // Uses the default decimal format, e.g. 100.5m becomes "100.5"; it is then padded
                // to 31 characters with a "/" terminator, encrypted and written to offset 96.
                string strVipAmt = vipAmt.ToString();
                strVipAmt = strVipAmt.PadRight(31) + "/";
                strVipAmt = StringHelper.Encrypt(strVipAmt);
                Byte[] dest = Encoding.Default.GetBytes(strVipAmt);
                // Balance record is written with a length of 32, like the other records.
                if (swr_4442(icdev, 96, 32, dest) != 0)
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    throw new ApplicationException("写卡金额失败!");
                }
                ic_exit(icdev);
                retVal = "0";
            }
            catch (ApplicationException ae)
            {
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败#");
                sbMessage.Append(ae.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception e)
            {
                retVal = "失败#发生异常";
                LogWriter.WriteErrLog(e);
            }
            return retVal;
        }

        /// <summary>
        /// Writes vipPwd at offset 64 after confirming the card number matches vipNo. Here the
        /// device handle is released in the finally block, so the failure paths do not call ic_exit
        /// themselves.
        /// </summary>
        public string WriteVipPwd(string vipNo, string vipPwd,string isRinging)
        {
            string retVal = string.Empty;
            // Int32.MinValue marks that no handle was obtained, so the finally block skips ic_exit
            // when getcardInfo throws.
            int icdev = Int32.MinValue;
            try
            {
                icdev = getcardInfo();
                //增强安全性,取出卡中的卡号
                StringBuilder sbVipNo = new StringBuilder(33);
                if (srd_4442(icdev, 32, 32, sbVipNo) != 0)
                {
                    dv_beep(icdev, 20);
                    throw new ApplicationException("读卡号失败!不能写卡!");
                }
                string strCheckNo = sbVipNo.ToString();
                // Limits the text to 32 characters before looking for a NUL; the later length
                // check then has nothing left to cut.
                if (!(strCheckNo.Length < 32))
                {
                    strCheckNo = strCheckNo.Substring(0, 32);
                }

                int strlen = strCheckNo.IndexOf('\0');
                if (strlen > 0)
                {
                    strCheckNo = strCheckNo.Substring(0, strlen);
                }

                strCheckNo = strCheckNo.TrimEnd(new char[1]); //去除末尾空
                if (strCheckNo.Length > 32)
                {
                    strCheckNo = strCheckNo.Substring(0, 32);
                }
                string strCheckNo1 = StringHelper.Decrypt(strCheckNo).Trim();
                if (strCheckNo1.Length > 0) strCheckNo1 = strCheckNo1.Remove(strCheckNo1.Length - 1).Trim();

                // The decrypted number must equal vipNo exactly, or nothing is written and the
                // number read is returned after "|".
                if (strCheckNo1 != vipNo)
                {
                    dv_beep(icdev, 20);
                    throw new ApplicationException("读出的卡号和当前充值的卡号不一致,不能写卡!|"+strCheckNo1);
                }

                // Same 31-character padding, "/" terminator and encryption as the other records.
                string strVipPwd = vipPwd.PadRight(31) + "/";
                strVipPwd = StringHelper.Encrypt(strVipPwd);
                Byte[] dest = Encoding.Default.GetBytes(strVipPwd);
                int ts = swr_4442(icdev, 64, 32, dest);
                if (ts != 0)
                {
                    dv_beep(icdev, 20);
                    string msg = ts.ToString() + ",写卡密码失败";
                    throw new ApplicationException(msg);
                }

                retVal = "0";
            }
            catch (ApplicationException ae)
            {
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败#");
                sbMessage.Append(ae.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception e)
            {
                retVal = "失败#发生异常";
                LogWriter.WriteErrLog(e);
            }
            finally
            {
                try
                {
                    // ic_exit runs whether the write succeeded or failed; any exception it raises
                    // is discarded so the result string is kept.
                    if (icdev != Int32.MinValue)
                    {
                        ic_exit(icdev);
                    }
                }
                catch (Exception) { }
            }
            return retVal;
        }

        /// <summary>
        /// 制卡函数用于发卡初始化
        /// </summary>
        /// <returns></returns>
        public string MakCard(string isRinging)
        {
            // Returns success without touching the reader.
            return "0";
        }

        /// <summary>
        /// IC卡让位处理。
        /// </summary>
        /// <returns>(成功返回"0",失败返回错误)</returns>
        public string BlankOut(string vipNo,string isRinging)
        {
            // Resets a card: restores the security code from the hex text "FFFFFF" and writes
            // seven 0xFF bytes at offsets 128 and 32. Exceptions thrown before the try, such as a
            // bad port, reach the caller; later errors are returned as the bare exception message.
            string retVal = "0";
            int icdev = Int32.MinValue;
            int mRet;

            // A negative port number means the configured reader interface could not be parsed.
            short port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            if (port < 0) throw new ApplicationException("读写器参数不正确,请先设置读卡器的接口数据!");
            int baud = _mcContext.SParam.RWBaudRate;
            icdev = auto_init(port, baud);
            // auto_init has already run, so a negative handle is checked inside the try and
            // reported as a returned message.
            try
            {
                if (icdev < 0)
                {
                    throw new ApplicationException("初始化读卡器接口失败!");
                }

                #region 恢复出厂密码
                // The current code must be verified (or the card converted) before wsc_4442 will
                // take a new code.
                if (!of_check_icrw_pass(icdev))
                {
                    ic_exit(icdev);
                    string msg = icdev.ToString() + ",初始读写器失败!";
                    throw new ApplicationException(msg);
                }
                StringBuilder asc = new StringBuilder();
                byte[] hex = new byte[3];

                asc.Append("FFFFFF");

                // Turns "FFFFFF" into the 3-byte code to write.
                mRet = asc_hex(asc, hex, 3);//密码参数//ASCII-HEX转换

                Byte[] dest = hex;

                // Replaces the security code; both blanking writes below depend on this step.
                if (wsc_4442(icdev, 3, dest) != 0)//写入密码
                {
                    ic_exit(icdev);
                    throw new ApplicationException("恢复出厂密码失败!");
                }
                // Seven 0xFF bytes fill both the 7-byte marker area and the first 7 bytes of the
                // card number record.
                Byte[] blankBytes = new Byte[7] { 255, 255, 255, 255, 255, 255, 255 };

                // Blanks the marker area at 128, so of_check_icrw_pass later sees the 0xFF pattern
                // instead of the marker.
                if (Swr_4442(icdev, 128, 7, blankBytes) != 0)
                {
                    ic_exit(icdev);
                    throw new ApplicationException("写卡失败!");
                }
                // Blanks the start of the card number record, which ReadVipNo's 0xFF check treats
                // as no number.
                if (Swr_4442(icdev, 32, 7, blankBytes) != 0)
                {
                    ic_exit(icdev);
                    throw new ApplicationException("写卡失败!");
                }
                ic_exit(icdev);

                #endregion
            }
            catch (Exception ex1)
            {
                // Any exception, including one from of_check_icrw_pass, becomes the return value
                // without the "失败#" prefix.
                retVal = ex1.Message;
            }

            return retVal;
        }

        /// <summary>
        /// 设置读卡器密码
        /// </summary>
        /// <returns></returns>
        public string SetIcrwPass(string isRinging)
        {
            // Issues a card: checks that it is blank or already marked, verifies its code against
            // the configured one (default "FFFFFF"), changes the code to "000000" and writes the
            // marker at offset 32.
            string retVal = string.Empty;
            // Sentinel for no handle, checked in the catch and finally blocks below.
            int icdev = Int32.MinValue;
            string strIcrwPass = _mcContext.SParam.SLE4442RwPass;//读取参数设置的密码类型
            int mRet;
            int counter;

            short port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            if (port < 0) throw new ApplicationException("读写器参数不正确,请先设置读卡器的接口数据!");
            int baud = _mcContext.SParam.RWBaudRate;
            icdev = auto_init(port, baud);
            try
            {
                if (icdev < 0)
                {
                    throw new ApplicationException("初始化读卡器接口失败!");
                }

                // A missing configured code is treated as empty, and decrypting gives the plain
                // code used in the checks below.
                if (strIcrwPass == null) strIcrwPass = "";
                strIcrwPass = StringHelper.Decrypt(strIcrwPass);

                //先检查是否为新卡、旧卡
                StringBuilder sbResult = new StringBuilder();
                // Reads the 7-byte marker area; only the first 7 characters take part in the
                // checks.
                if (srd_4442(icdev, 128, 7, sbResult) != 0)
                {
                    throw new ApplicationException("读卡数据失败!不能写卡!");
                }
                string strCheckNo = sbResult.ToString();
                if (strCheckNo.Length > 7) strCheckNo = strCheckNo.Substring(0, 7);

                // Six 0xFF bytes, one fewer than the 7-byte pattern used in the other methods.
                Byte[] blankBytes = new Byte[6] { 255, 255, 255, 255, 255, 255 };
                // Continues in two cases: the area holds six 0xFF bytes and the configured code is
                // empty or "FFFFFF", or the area reads "CYDEVO" and the configured code has 6
                // characters. Anything else is rejected below.
                if (!((strCheckNo.ToString().IndexOf(Encoding.Default.GetString(blankBytes)) >= 0 && (strIcrwPass == "" || strIcrwPass == "FFFFFF"))
                    || ((strCheckNo.ToString() == "CYDEVO") && (strIcrwPass.Length == 6)))
                    )
                {
                    // A marked card with no configured code gets a specific message asking for the
                    // code to be set; every other rejection reports an issued or invalid card.
                    if (strCheckNo.ToString() == "CYDEVO" && strIcrwPass.Length == 0)
                    {
                        throw new ApplicationException("未在后台数据库中设置IC卡标识，请设置后再继续！");
                    }
                    else
                    {
                        throw new ApplicationException("已发卡或是不合法卡！请换卡");
                    }
                }
                else
                {

                    // A negative result from the counter read stops the issue before any code is
                    // presented.
                    if (rsct_4442(icdev, out counter) < 0)
                    {
                        throw new ApplicationException("读密码计数器失败!不能写卡!");
                    }
                    // When fewer than 3 attempts remain, a modal Yes/No dialog asks whether to
                    // continue; choosing No aborts with a message.
                    if (counter < 3)
                    {
                        System.Windows.Forms.DialogResult mDresult = System.Windows.Forms.MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString() + "次,少于正常的3次。\r\n可能是在其它设备上被错误读写。\r\n多次尝试不正确的密码可能导致IC卡报废。\r\n是否继续？", "提示", System.Windows.Forms.MessageBoxButtons.YesNo);
                        if (mDresult == System.Windows.Forms.DialogResult.No)
                        {
                            throw new ApplicationException("取消写卡!");
                        }
                    }

                    // An empty configured code falls back to "FFFFFF" before conversion to 3
                    // bytes.
                    if (strIcrwPass.Length == 0) strIcrwPass = "FFFFFF";
                    StringBuilder asc = new StringBuilder();
                    byte[] hex = new byte[3];

                    asc.Append(strIcrwPass);

                    mRet = asc_hex(asc, hex, 3);//密码参数

                    Byte[] dest = hex;

                    // Presents the configured code. The change below only runs if the card accepts
                    // it.
                    if (csc_4442(icdev, 3, dest) != 0)//校验密码
                    {
                        throw new ApplicationException("密码校验失败! 请确认后台数据库中的IC卡标识设置正确");
                    }

                    // The same builder and buffer are cleared and reused, so the new code "000000"
                    // is not mixed with the old bytes.
                    asc.Remove(0, asc.Length);
                    asc.Append("000000");
                    Array.Clear(hex, 0, hex.Length);

                    mRet = asc_hex(asc, hex, 3);//密码参数

                    // After this write the card accepts only "000000", which of_check_icrw_pass
                    // presents for marked or blank cards.
                    if (wsc_4442(icdev, 3, hex) != 0)//写入密码
                    {
                        throw new ApplicationException("改密码失败!");
                    }

                    sbResult.Remove(0, sbResult.Length);
                    // The marker is written as its six characters plus a NUL, 7 bytes in total.
                    sbResult.Append("CYDEVO\0");
                    Byte[] markerBytes = Encoding.Default.GetBytes(sbResult.ToString());

                    // This marker write goes to offset 32, the start of the card number record.
                    if (Swr_4442(icdev, 32, 7, markerBytes) != 0)
                        throw new ApplicationException("写卡失败!");
                }

                retVal = "0";
            }
            catch (ApplicationException ae)
            {
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败#");
                sbMessage.Append(ae.Message);
                retVal = sbMessage.ToString();
                // A beep signals the failure only when a handle was obtained; the finally block
                // then releases it.
                if ((icdev != Int32.MinValue))
                    dv_beep(icdev, 20);
            }
            catch (Exception e)
            {
                retVal = "失败#发生异常";
                LogWriter.WriteErrLog(e);
            }
            finally
            {
                try
                {
                    if (icdev != Int32.MinValue)
                    {
                        ic_exit(icdev);
                    }
                }
                catch (Exception) { }
            }
            return retVal;
        }

        /// <summary>
        /// Opens the reader with the configured port and baud rate and runs the security-code
        /// check. It returns a handle ready for reads and writes, or throws ApplicationException.
        /// </summary>
        private int getcardInfo()
        {
            short port;
            port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            if (port < 0) throw new ApplicationException("读写器参数未初始!");
            int icdev = -1;
            int baud = _mcContext.SParam.RWBaudRate;
            // auto_init gives the handle that every later native call uses; callers must pass it
            // to ic_exit when done.
            icdev = auto_init(port, baud);
            if (icdev < 0)
            {
                ic_exit(icdev);
                string msg = icdev.ToString() + ",初始读写器失败!";
                throw new ApplicationException(msg);
            }
            // A false result means the user declined a dialog in the check, and the open counts as
            // failed.
            if (!of_check_icrw_pass(icdev))
            {
                ic_exit(icdev);
                string msg = icdev.ToString() + ",初始读写器失败!";
                throw new ApplicationException(msg);
            }
            return icdev;
        }

        /// <summary>
        /// Prepares the card for writing. A card whose marker area is neither "CYDEVO" nor seven
        /// 0xFF bytes is offered for conversion; any other card has its counter checked and
        /// "000000" presented. Returns false only when the user answers No, and throws on card
        /// errors.
        /// </summary>
        private bool of_check_icrw_pass(int icdev)
        {
            StringBuilder strBuilder = new StringBuilder();
            // The area at 128 decides which path the card takes below.
            if (srd_4442(icdev, 128, 7, strBuilder) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!不能写卡!");
            }
            string strCheckNo = strBuilder.ToString();
            Byte[] blankBytes = new Byte[7] { 255, 255, 255, 255, 255, 255, 255 };
            // Only the first 7 characters count, matching the 7 bytes written for the marker.
            if (strCheckNo.Length > 7) strCheckNo = strCheckNo.Substring(0, 7);
            //如果是新卡
            if (strCheckNo != "CYDEVO" && (strCheckNo.IndexOf(Encoding.Default.GetString(blankBytes)) < 0))
            {
                // Modal dialog: No releases the device and returns false, while Yes runs
                // of_convert_icrw_pass, whose result becomes this method's result.
                System.Windows.Forms.DialogResult mDresult = System.Windows.Forms.MessageBox.Show("你的IC卡是新卡或是老版本系统发放的，\r\n如是老卡请确认是否将其转为当前系统发放的卡？\r\n注意：一经转换将不能再在原系统中使用，否则可能导致IC卡报废。\r\n是否继续？", "提示", System.Windows.Forms.MessageBoxButtons.YesNo);
                if (mDresult == System.Windows.Forms.DialogResult.No)
                {
                    ic_exit(icdev);
                    return false;
                }
                else
                {
                    // The conversion leaves the code verified, so the caller can write right away.
                    return of_convert_icrw_pass(icdev);
                }
            }
            else
            {
                // Both marked cards and cards with seven 0xFF bytes in the area reach this branch.
                int counter = 0;
                if (rsct_4442(icdev, out counter) < 0)
                {
                    ic_exit(icdev);
                    throw new ApplicationException("读密码计数器失败!");
                }
                // Below 3 remaining attempts, the user must confirm before a code is presented.
                if (counter < 3)
                {
                    System.Windows.Forms.DialogResult mDresult = System.Windows.Forms.MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString() + "次,\r\n少于正常的3次。可能是在其它设备上被错误读写。\r\n多次尝试不正确的密码可能导致IC卡报废。\r\n是否继续？", "提示", System.Windows.Forms.MessageBoxButtons.YesNo);
                    if (mDresult == System.Windows.Forms.DialogResult.No)
                    {
                        ic_exit(icdev);
                        return false;
                    }
                }

                // Builds the 3-byte code from "000000", the code written by the conversion and
                // issuing steps.
                StringBuilder asc = new StringBuilder();
                byte[] hex = new byte[3];
                asc.Append("000000");
                short mRet = asc_hex(asc, hex, 3);//ASCII-HEX转换
                Byte[] dest = hex;
                // A rejected code throws rather than returning false, so callers report it as an
                // invalid card.
                if (csc_4442(icdev, 3, dest) != 0)//校验密码
                {
                    ic_exit(icdev);
                    throw new ApplicationException("密码校验失败! 非法卡!");
                }
                return true;
            }
        }

        /// <summary>
        /// Converts a card from another format: it must carry no marker and hold a card number. The
        /// card is checked with the code from "FFFFFF", then given code "000000" and the marker at
        /// offset 128. Returns false only when the user answers No to the counter dialog.
        /// </summary>
        private bool of_convert_icrw_pass(int icdev)
        {

            StringBuilder strBuilder = new StringBuilder();
            //读取标识
            if (srd_4442(icdev, 128, 7, strBuilder) != 0)
            {
                // Each failure path beeps or releases the handle before throwing, so the caller
                // does not call ic_exit again.
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!不能写卡!");
            }
            // A card already marked has nothing to convert and is rejected below.
            string strCheckNo = strBuilder.ToString();
            if (strCheckNo.Length > 7) strCheckNo = strCheckNo.Substring(0, 7);
            //如果标识是CYDEVO,已经是新发行的卡了!
            if (strCheckNo == "CYDEVO")
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("这已经是当前系统发放的卡，无需转换，请换卡！");
            }


            // The builder is cleared so the card-number read does not append to the marker text.
            strBuilder.Remove(0, strBuilder.Length);
            //读取卡号
            if (srd_4442(icdev, 32, 7, strBuilder) != 0)
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!不能写卡!");
            }
            // Only the first 7 characters of the card number area are examined.
            string strCheckNo1 = strBuilder.ToString();
            if (strCheckNo1.Length > 7) strCheckNo1 = strCheckNo1.Substring(0, 7);
            // Seven 0xFF bytes or a leading marker at offset 32 means the card holds no number;
            // such a card is for issuing, not converting.
            Byte[] blankBytes = new Byte[7] { 255, 255, 255, 255, 255, 255, 255 };
            //检查卡号是否在新卡的标准范围内
            if (strCheckNo1.ToString().IndexOf(Encoding.Default.GetString(blankBytes)) >= 0 || strCheckNo1.ToString().IndexOf("CYDEVO") == 0)
            {
                //没有卡号,是空卡,需要发行,而不是转换
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("空卡不能转换，请换卡！");
            }

            // The attempt counter is checked before any code is presented, since each wrong code
            // spends an attempt.
            int counter = 0;
            if (rsct_4442(icdev, out counter) < 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("读密码计数器失败!");
            }
            // Below 3 remaining attempts the user can cancel, which returns false after releasing
            // the device.
            if (counter < 3)
            {
                System.Windows.Forms.DialogResult mDresult = System.Windows.Forms.MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString() + "次,少于正常的3次。可能是在其它设备上被错误读写。多次尝试不正确的密码可能导致IC卡报废。是否继续？", "提示", System.Windows.Forms.MessageBoxButtons.YesNo);
                if (mDresult == System.Windows.Forms.DialogResult.No)
                {
                    ic_exit(icdev);
                    return false;
                }
            }

            //读原密码
            StringBuilder sb = new StringBuilder();
            // "FFFFFF" is the only code tried for the card being converted.
            sb.Append("FFFFFF");
            byte[] hex = new byte[3];
            short mRet = asc_hex(sb, hex, 3);//密码参数//ASCII-HEX转换

            Byte[] dest = hex;
            //检查旧密码

            if (csc_4442(icdev, 3, dest) != 0)//校验密码
            {
                // Verification failed, so nothing has been written and the card is unchanged.
                ic_exit(icdev);
                throw new ApplicationException("密码校验失败! 请确认后台数据库中的IC卡标识设置正确!");
            }

            //更改密码为新密码
            sb.Remove(0, sb.Length);
            // Reuses the builder and clears the buffer before building the new code "000000".
            sb.Append("000000");
            Array.Clear(hex, 0, hex.Length);

            mRet = asc_hex(sb, hex, 3);//密码参数

            // Once written, the card accepts only "000000", which of_check_icrw_pass presents next
            // time.
            if (wsc_4442(icdev, 3, hex) != 0)//写入密码
            {
                ic_exit(icdev);
                throw new ApplicationException("改密码失败!");
            }
            strBuilder.Remove(0, strBuilder.Length);
            // Marker text plus a NUL, 7 bytes, matching the 7-character checks that read it back.
            strBuilder.Append("CYDEVO\0");
            Byte[] markerBytes = Encoding.Default.GetBytes(strBuilder.ToString());

            // Writes the marker at offset 128; the handle stays open so the caller can keep using
            // it.
            if (swr_4442(icdev, 128, 7, markerBytes) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("写卡失败!");
            }
            return true;
        }

        /// <summary>
        /// 初始化加密芯片
        /// </summary>
        /// <param name="pwdType">0 自动进行密钥转换，密钥从参数文件mrs.ini里获取
        ///						1 自动进行密钥转换，密钥从加密芯片里获取
        ///						2 密文模式
        ///						3 明文模式。</param>
        /// <returns>0 成功。</returns>
        internal override uint Init(int pwdType)
        {
            // Returns 0 without using pwdType.
            return 0;
        }

        /// <summary>
        /// 响铃
        /// </summary>
        /// <param name="time">响铃时间10毫秒为单位(11-512)</param>
        internal override void Ringing(int time)
        {

        }

        //获取键盘的输入
        public string GetKeyboardInput(ref string input, int length) { return string.Empty; }

        #endregion

    }
}
