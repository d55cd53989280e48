/*
 * Reads and writes a memory card through a USB reader driver called via P/Invoke. The card holds
 * three 32-byte encrypted text fields: card number at 0x20, password at 0x40 and amount at 0x60.
 * It also holds a 7-byte marker region at 128, which decides whether the card counts as issued.
 * Each field operation opens a reader handle through getcardInfo, which checks the configured
 * port, calls ic_usbinit and verifies the card with of_check_icrw_pass. It then reads or writes
 * with srd_4442/swr_4442 and closes the handle with ic_exit. SetIcrwPass issues a card by writing
 * the marker and a fixed protection code; of_convert_icrw_pass does the same for older cards.
 * Results come back as "0" or "失败#message", and unexpected exceptions are logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MemoryCard
{
    class RW_SRD_U100_SLE4442 : RwBase, ICardRW
    {
        /// <summary>
        /// 开启USB通讯口
        /// </summary>
        /// <returns></returns>
        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int ic_usbinit();

        /// <summary>
        /// 关闭通讯口
        /// </summary>
        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short ic_exit(int icdev);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short srd_ver(Int32 icdev, int len, Byte[] ver);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short get_status(int icdev, ref short number);

        /// <summary>
        /// 蜂鸣器演示函数
        /// </summary>
        /// <param name="icdev"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short dv_beep(int icdev, short time);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short chk_4442(int icdev);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short rsct_4442(int icdev, out int counter);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short swr_4442(int icdev, int offset, int len, byte[] w_string);

        /// <summary>
        /// Callers pass a StringBuilder and read back up to the first NUL, so text stops at a zero
        /// byte on the card; the field reads size the builder to 33 for a 32-byte read.
        /// </summary>
        [DllImport("Mwic_32_0607.dll")]
        public static extern int srd_4442(int icdev, short offset, short len, System.Text.StringBuilder r_string);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short csc_4442(int icdev, short len, byte[] p_string);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short wsc_4442(int icdev, short len, byte[] p_string);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short rsc_4442(int icdev, short len, byte[] p_string);

        [DllImport("Mwic_32_0607.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short asc_hex(StringBuilder asc, StringBuilder hex, int length);

        /// <summary>
        /// Same driver entry as asc_hex but on byte arrays. Callers pass a six-character ASCII
        /// code, a four-byte output buffer and length 3, then hand that buffer to csc_4442 or
        /// wsc_4442 with length 3.
        /// </summary>
        [DllImport("Mwic_32_0607.dll", EntryPoint = "asc_hex", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short asc_hex2(byte[] asc, byte[] hex, int length);

        [DllImport("Mwic_32_0607.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short hex_asc(byte[] hex, byte[] asc, int length);


        [DllImport("Mwic_32_0607.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short sam_slt_reset(int icdev, byte cardSet, ref short len, byte[] receive_data);

        [DllImport("Mwic_32_0607.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern short sam_slt_protocol(int icdev, byte CardType, short sLen, byte[] send_cmd, ref short rLen, byte[] receive_data);

        /// <summary>
        /// Taken once per instance from McContext.GetMcContext(). SParam.RWPort is only checked for
        /// a non-negative port number, since the handle itself comes from ic_usbinit;
        /// SParam.SLE4442RwPass holds the encrypted issuing password read by SetIcrwPass.
        /// </summary>
        McContext _mcContext = McContext.GetMcContext();



        /// <summary>
        /// 卡类型初始化 usb一般传
        /// </summary>
        /// <returns>成功返回 0；返回负数 表示出错</returns>
        [DllImport("Mwic_32_0607.dll", EntryPoint = "ic_init", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int ic_init(short poud, int baud);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="pwdType">23--SLE4442; 24--SLE4428</param>
        /// <returns>0 成功</returns>
        override internal uint Init(int pwdType)
        {
            return 0;
        }

        /// <summary>
        /// 读取VIP卡卡号
        /// </summary>
        /// <param name="vipNo">购彩卡卡号</param>
        /// <returns>返回值:0\失败(错误信息　失败#错误信息)</returns>
        public string ReadVipNo(out string vipNo,string isRinging)
        {
            string returnValue = string.Empty;
            vipNo = string.Empty;
            int icdev;
            try
            {
                // getcardInfo throws ApplicationException on any setup failure, and the catch
                // below turns that into a "失败#" result. On success the handle is open, and this
                // method must close it on every path.
                icdev = getcardInfo();
                StringBuilder vipno = new StringBuilder(33);
                // The card-number field is 32 bytes at offset 0x20. A non-zero status beeps,
                // closes the handle and throws, so the out value stays empty.
                if (srd_4442(icdev, 0x20, 32, vipno) != 0)
                {
                    dv_beep(icdev, 20);
                    string rmsg = icdev.ToString() + ",读卡号失败!不能写卡!";
                    ic_exit(icdev);
                    throw new ApplicationException(rmsg);
                }
                string vip = vipno.ToString();
                // A run of 24 bytes of 255, decoded with the system default encoding, or text
                // starting with the issued-card marker means no number has been written. vipNo
                // then comes back empty while the result is still "0".
                byte[] blankBytes = new byte[24] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 };
                if (vip.IndexOf(Encoding.Default.GetString(blankBytes)) >= 0 || vip.IndexOf("CYDEVO") == 0)//未发放卡片
                {
                    vip = "";
                }
                // Cuts at the first NUL, unless the NUL is at index 0, which TrimEnd then handles.
                // The result is capped at 32 characters before decryption.
                int idx = vip.IndexOf('\0');
                if (idx > 0)
                {
                    vip = vip.Substring(0, idx);
                }
                vip = vip.TrimEnd(new char[] { '\0' });
                if (vip.Length > 32)
                {
                    vip = vip.Substring(0, 32);
                }
                // Undoes WriteVipNo's layout, assuming Decrypt restores what Encrypt produced. For
                // example, "123" padded to 31 characters plus "/" decrypts to that text. Trim
                // leaves it unchanged, Remove drops the "/", and the PadLeft/Substring/Trim step
                // strips the spaces to give "123".
                vip = StringHelper.Decrypt(vip).Trim();
                if (vip.Length>0)
                    vip=vip.Remove(vip.Length-1);
                vip = vip.PadLeft(32).Substring(0, 32).Trim();
                ic_exit(icdev);
                vipNo = vip;
                returnValue = "0";
            }
            catch (ApplicationException aex)
            {
                StringBuilder backstr = new StringBuilder();
                backstr.Append("失败#");
                backstr.Append(aex.Message);
                returnValue = backstr.ToString();
            }
            catch (Exception ex)
            {
                returnValue = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// 读取Vip卡余额
        /// </summary>
        /// <param name="vipAmt">返回卡金额</param>
        /// <returns></returns>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            string returnValue = string.Empty;
            vipAmt = string.Empty;
            int icdev;
            try
            {
                icdev = getcardInfo();
                StringBuilder vipAmount = new StringBuilder(33);
                // The amount field is 32 bytes at offset 0x60 and uses the same encrypt, pad and
                // "/" layout as the card number.
                if (srd_4442(icdev, 0x60, 32, vipAmount) != 0)
                {
                    dv_beep(icdev, 20);
                    string rmsg = icdev.ToString() + ",读卡余额失败!";
                    ic_exit(icdev);
                    throw new ApplicationException(rmsg);
                }
                string vipAmtStr = vipAmount.ToString();
                int idx = vipAmtStr.IndexOf('\0');
                if (idx > 0)
                {
                    vipAmtStr = vipAmtStr.Substring(0, idx);
                }
                vipAmtStr = vipAmtStr.TrimEnd(new char[] { '\0' });
                if (vipAmtStr.Length > 32)
                {
                    vipAmtStr = vipAmtStr.Substring(0, 32);
                }
                string sVipAmt = StringHelper.Decrypt(vipAmtStr).Trim();
                if (sVipAmt.Length > 0)
                    sVipAmt = sVipAmt.Remove(sVipAmt.Length - 1).Trim();   //去掉最后一个字节
                decimal amt;
                // If the decrypted text does not parse as a decimal, vipAmt stays empty and the
                // method still returns "0". A parsed value such as "12.50" is returned through
                // decimal.ToString as "12.50".
                if (decimal.TryParse(sVipAmt, out amt))
                {
                    vipAmt = amt.ToString();
                }
                ic_exit(icdev);
                returnValue = "0";
            }
            catch (ApplicationException aex)
            {
                StringBuilder backStr = new StringBuilder();
                backStr.Append("失败#");
                backStr.Append(aex.Message);
                returnValue = backStr.ToString();
            }
            catch (Exception ex)
            {
                returnValue = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// 读取Vip卡密码
        /// </summary>
        /// <param name="vipPwd">卡密码</param>
        /// <returns></returns>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            string returnValue = string.Empty;
            vipPwd = string.Empty;
            int icdev;
            try
            {
                icdev = getcardInfo();
                StringBuilder vipPswd = new StringBuilder(33);
                // The password field is 32 bytes at offset 0x40. It is trimmed and has its
                // trailing "/" removed like the other fields.
                if (srd_4442(icdev, 0x40, 32, vipPswd) != 0)
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    throw new ApplicationException("读密码失败!");
                }

                string vipPwdStr = vipPswd.ToString();
                int idx = vipPwdStr.IndexOf('\0');
                if (idx > 0)
                {
                    vipPwdStr = vipPwdStr.Substring(0, idx);
                }
                vipPwdStr = vipPwdStr.TrimEnd(new char[] { '\0' });
                if (vipPwdStr.Length > 32)
                {
                    vipPwdStr = vipPwdStr.Substring(0, 32);
                }
                //字符解码
                string sVipPwd = StringHelper.Decrypt(vipPwdStr).Trim();
                if (sVipPwd.Length > 0)
                    sVipPwd = sVipPwd.Remove(sVipPwd.Length - 1).Trim();   //去掉最后一个字节

                ic_exit(icdev);
                vipPwd = sVipPwd;
                returnValue = "0";
            }
            catch (ApplicationException aex)
            {
                StringBuilder backStr = new StringBuilder();
                backStr.Append("失败#");
                backStr.Append(aex.Message);
                returnValue = backStr.ToString();
            }
            catch (Exception ex)
            {
                returnValue = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// 写卡号
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <returns></returns>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            string returnValue = string.Empty;
            try
            {
                int icdev = getcardInfo();
                // Builds the 32-character field layout shared by all writes: the text is padded
                // right to 31 characters, "/" is appended as a terminator and the result is
                // encrypted. The readers strip that "/" after decrypting. No existing number is
                // checked before overwriting.
                string writedata = vipNo.PadRight(31) + "/";
                writedata = StringHelper.Encrypt(writedata);
                byte[] writeBytes = Encoding.Default.GetBytes(writedata);
                // A non-zero driver status becomes the message text, such as "3,", which ends up
                // as "失败#3,".
                short reValue = swr_4442(icdev, 0x20, 32, writeBytes);
                if (reValue != 0)
                {
                    dv_beep(icdev, 20);
                    string rmsg = reValue.ToString() + ",";
                    ic_exit(icdev);
                    throw new ApplicationException(rmsg);
                }

                ic_exit(icdev);
                returnValue = "0";
            }
            catch (ApplicationException aex)
            {
                StringBuilder backStr = new StringBuilder();
                backStr.Append("失败#");
                backStr.Append(aex.Message);
                returnValue = backStr.ToString();
            }
            catch (Exception ex)
            {
                returnValue = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// 写入卡金额
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <param name="vipAmt">卡金额</param>
        /// <returns></returns>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            string returnValue = string.Empty;
            int icdev = -1;
            try
            {
                // 检查读写器参数
                int rport;
                // Repeats getcardInfo's setup steps inline: port check, ic_usbinit, then
                // of_check_icrw_pass, which may show dialogs and returns false if the user
                // declines.
                rport = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
                if (rport < 0) throw new ApplicationException("读写器参数不正确,请先设置读卡器的接口数据!");
                icdev = ic_usbinit();
                if (icdev < 0)
                {
                    ic_exit(icdev);
                    string imsg = icdev.ToString() + ",初始读写器失败!";
                    throw new ApplicationException(imsg);
                }
                // 检查卡的合法性
                if (!of_check_icrw_pass(icdev))
                {
                    ic_exit(icdev);
                    string imsg = icdev.ToString() + ",初始化读写器失败!";
                    throw new ApplicationException(imsg);
                }

                //检查卡序号是否与输入一致
                StringBuilder vipno = new StringBuilder(33);
                // Reads and decodes the stored card number the same way ReadVipNo does. The amount
                // is written only when it equals vipNo exactly.
                if (srd_4442(icdev, 0x20, 32, vipno) != 0)
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    throw new ApplicationException("读卡号失败!不能写卡!");
                }
                string readvipno = vipno.ToString();
                int idx = readvipno.IndexOf('\0');
                if (idx > 0)
                {
                    readvipno = readvipno.Substring(0, idx);
                }
                readvipno = readvipno.TrimEnd(new char[] { '\0' });
                if (readvipno.Length > 32)
                {
                    readvipno = readvipno.Substring(0, 32);
                }
                readvipno = StringHelper.Decrypt(readvipno).Trim();
                if (readvipno.Length > 0)
                    readvipno = readvipno.Remove(readvipno.Length - 1).Trim();   //去掉最后一个字节

                if (readvipno != vipNo)
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    // The text after "|" carries the number actually read from the card, so the
                    // caller can show which card is inserted.
                    throw new ApplicationException("读出的卡号和当前充值的卡号不一致,不能写卡!|" + readvipno);
                }

                // 写卡金额
                string writedata2 = vipAmt.ToString();

                writedata2 = writedata2.PadRight(31) + "/";
                writedata2 = StringHelper.Encrypt(writedata2);
                byte[] writeBytes = Encoding.Default.GetBytes(writedata2);
                if (swr_4442(icdev, 0x60, 32, writeBytes) != 0)
                {
                    dv_beep(icdev, 20);
                    ic_exit(icdev);
                    throw new ApplicationException("写卡金额失败!");
                }

                ic_exit(icdev);
                returnValue = "0";
            }
            catch (ApplicationException aex)
            {
                StringBuilder backStr = new StringBuilder();
                backStr.Append("失败#");
                backStr.Append(aex.Message);
                returnValue = backStr.ToString();
            }
            catch (Exception ex)
            {
                returnValue = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// 写卡密码
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <param name="vipPwd">卡密码</param>
        /// <returns></returns>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            string returnValue = string.Empty;
            // int.MinValue marks "no handle yet". Unlike the other field methods, this one closes
            // the handle only in the finally block, and only after getcardInfo has returned one.
            int icdev = int.MinValue;
            try
            {
                icdev = getcardInfo();
                StringBuilder vipno = new StringBuilder(33);
                if (srd_4442(icdev, 0x20, 32, vipno) != 0)
                {
                    dv_beep(icdev, 20);

                    throw new ApplicationException("读卡号失败!不能写卡!");
                }
                string rawVipNo = vipno.ToString();
                // Caps the raw text at 32 characters before the NUL search. After that, the same
                // decode as ReadVipNo is applied before comparing with vipNo.
                if (rawVipNo.Length >= 32)
                {
                    rawVipNo = rawVipNo.Substring(0, 32);
                }
                int idx = rawVipNo.IndexOf('\0');
                if (idx > 0)
                {
                    rawVipNo = rawVipNo.Substring(0, idx);
                }
                rawVipNo = rawVipNo.TrimEnd(new char[] { '\0' });
                if (rawVipNo.Length > 32)
                {
                    rawVipNo = rawVipNo.Substring(0, 32);
                }
                //字符解码
                string readvipno = StringHelper.Decrypt(rawVipNo).Trim();
                if (readvipno.Length > 0)
                    readvipno = readvipno.Remove(readvipno.Length - 1).Trim();   //去掉最后一个字节
                if (readvipno != vipNo)
                {
                    dv_beep(icdev, 20);
                    // A mismatch blocks the password write; the message ends with the number found
                    // on the card after "|".
                    throw new ApplicationException("读出的卡号和当前充值的卡号不一致,不能写卡!|" + readvipno);
                }

                // 写卡密码
                string writedata2 = vipPwd.PadRight(31) + "/";
                writedata2 = StringHelper.Encrypt(writedata2);
                byte[] writeBytes = Encoding.Default.GetBytes(writedata2);
                short reValue = swr_4442(icdev, 0x40, 32, writeBytes);
                if (reValue != 0)
                {
                    dv_beep(icdev, 20);
                    string rmsg = reValue.ToString() + ",写卡密码失败";
                    throw new ApplicationException(rmsg);
                }

                returnValue = "0";
            }
            catch (ApplicationException aex)
            {
                StringBuilder backStr = new StringBuilder();
                backStr.Append("失败#");
                backStr.Append(aex.Message);
                returnValue = backStr.ToString();
            }
            catch (Exception ex)
            {
                returnValue = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (icdev != int.MinValue)
                    {
                        ic_exit(icdev);
                    }
                }
                catch (Exception)
                {
                }
            }
            return returnValue;
        }

        /// <summary>
        /// 购彩卡制卡
        /// </summary>
        /// <returns></returns>
        public string MakCard(string isRinging)
        {
            string returnValue = "0";

            returnValue = "0";

            return returnValue;
        }

        /// <summary>
        /// 废卡
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <returns></returns>
        public string BlankOut(string vipNo, string isRinging)
        {
            string returnValue = string.Empty;
            // This reader always reports the void-card operation as unsupported and does not touch
            // the device.
            returnValue = "失败#不支持废弃卡功能";
            return returnValue;
        }

        internal override void Ringing(int time)
        { }

        /// <summary>
        /// 操作密码
        /// </summary>
        /// <returns></returns>
        public string SetIcrwPass(string isRinging)
        {
            string returnValue = string.Empty;
            int icdev = int.MinValue;
            try
            {
                // The issuing password comes from the context in encrypted form. A null value is
                // treated as empty before Decrypt.
                string password = _mcContext.SParam.SLE4442RwPass;
                int rport;
                int iResult;
                rport = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
                if (rport < 0) throw new ApplicationException("读写器参数不正确,请先设置读卡器的接口数据!");
                icdev = ic_usbinit();
                if (icdev < 0)
                {

                    throw new ApplicationException("初始化读卡器接口失败!");
                }

                password = password ?? "";
                password = StringHelper.Decrypt(password);

                // 读出数据判断卡是否为新卡
                StringBuilder strBuilder = new StringBuilder();

                // Reads the 7-byte marker region at 128 to decide whether the card is blank,
                // already issued or foreign.
                if (srd_4442(icdev, 128, 7, strBuilder) != 0)
                {

                    throw new ApplicationException("读卡数据失败!不能写卡!");
                }

                string r_data2 = strBuilder.ToString();
                if (r_data2.Length > 7) r_data2 = r_data2.Substring(0, 7);
                byte[] blankBytes = new byte[] { 255, 255, 255, 255, 255, 255 };
                // Because && binds tighter than ||, issuing goes ahead in two cases. One is a
                // region containing six 255 bytes when the password is empty or equals the
                // decryption of six 255 characters. The other is a region that reads exactly as
                // the marker when the password has six characters. A marked card with an empty
                // password goes to the next branch; anything else is rejected.
                if (r_data2.ToString().IndexOf(Encoding.Default.GetString(blankBytes)) >= 0 && (password == "" || password == StringHelper.Decrypt(Encoding.Default.GetString(new byte[] { 255, 255, 255, 255, 255, 255 }))) || r_data2.ToString() == "CYDEVO" && password.Length == 6)
                {
                }
                else if (r_data2.ToString() == "CYDEVO" && password.Length == 0)
                {
                    if (icdev != int.MinValue)
                    {
                        ic_exit(icdev);
                    }
                    // An already issued card with no configured password counts as success without
                    // changing anything on the card.
                    return "0";
                }
                else//是正式卡却要重新发卡触发此提示
                {
                    throw new ApplicationException("已发卡或是不合法卡！请换卡");
                }

                // 读取密码错误次数
                int counter = 0;
                // A negative status from the counter read fails the operation. A counter below 3
                // triggers a Yes/No prompt, and "No" ends in a "取消写卡!" failure.
                if (rsct_4442(icdev, out counter) < 0)
                {

                    throw new ApplicationException("读密码计数器失败!不能写卡!");
                }
                if (counter < 3) // 如果错误次数小于3次，提示用户不要多次尝试，防止密码被破坏
                {
                    DialogResult result;
                    result = MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString() + "次,少于正常的3次。可能是在其它设备上被错误读写。多次尝试不正确的密码可能导致IC卡报废。是否继续？", "提示", MessageBoxButtons.YesNo);
                    if (result == DialogResult.No)
                    {
                        throw new ApplicationException("取消写卡!");
                    }
                }
                // An empty password is replaced by the same default six-character code that
                // of_convert_icrw_pass presents for older cards.
                if (password.Length == 0) password = "FFFFFF";

                StringBuilder pscText = new StringBuilder();
                pscText.Append(password);

                byte[] desData = Encoding.Default.GetBytes(pscText.ToString());
                byte[] hexData = new byte[4];
                // The six-character password is packed into the buffer and checked on the card. A
                // mismatch fails with a hint that the backend card identifier may be set wrong.
                iResult = asc_hex2(desData, hexData, 3);
                if (csc_4442(icdev, 3, hexData) != 0)
                {

                    throw new ApplicationException("密码校验失败! 请确认后台数据库中的IC卡标识设置正确");
                }


                // After verification, the card's code is changed to the fixed code that
                // of_check_icrw_pass presents, so every later field operation can open the card
                // without the configured password.
                pscText.Remove(0, pscText.Length);
                pscText.Append("000000");
                desData = Encoding.Default.GetBytes(pscText.ToString());
                byte[] b1 = new byte[4] ;
                iResult = asc_hex2(desData, b1, 3);
                if (wsc_4442(icdev, 3, b1) != 0)
                {

                    throw new ApplicationException("改密码失败!");
                }

                // 写数据
                strBuilder.Remove(0, strBuilder.Length);
                // Writes the marker and a trailing NUL as 7 bytes at 128. The NUL makes srd_4442
                // return exactly the marker, which both of_check_icrw_pass and the issue check
                // compare against.
                strBuilder.Append("CYDEVO\0");
                byte[] bWriteData = Encoding.Default.GetBytes(strBuilder.ToString());
                if (swr_4442(icdev, 128, 7, bWriteData) != 0)
                    throw new ApplicationException("写卡失败!");
                returnValue = "0";
            }
            catch (ApplicationException aex)
            {
                StringBuilder backStr = new StringBuilder();
                backStr.Append("失败#");
                backStr.Append(aex.Message);
                returnValue = backStr.ToString();
                // Beeps only for expected failures once a handle exists; generic exceptions are
                // logged without a beep.
                if (icdev != int.MinValue)
                {
                    dv_beep(icdev, 20);
                }
            }
            catch (Exception ex)
            {
                returnValue = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (icdev != int.MinValue)
                    {
                        ic_exit(icdev);
                    }
                }
                catch (Exception)
                {
                    //为了避免异常导致上层对话。
                }
            }
            return returnValue;
        }

        /// <summary>
        /// 初始化读卡器
        /// </summary>
        /// <returns>成功返回读卡器对象,失败抛出异常</returns>
        private int getcardInfo()
        {
            // The port value is only validated; the USB handle from ic_usbinit is what the driver
            // calls use. On success the caller owns the open handle and must call ic_exit.
            short port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            if (port < 0) throw new ApplicationException("读写器参数未初始!");
            int icdev = -1;
            icdev = ic_usbinit();
            if (icdev < 0)
            {
                ic_exit(icdev);
                string imsg = icdev.ToString() + ",初始读写器失败!";
                throw new ApplicationException(imsg);
            }
            // of_check_icrw_pass either returns true with the handle open or has already closed
            // it. A false result becomes an exception here, so callers see only success or a
            // thrown error.
            if (!of_check_icrw_pass(icdev))
            {
                ic_exit(icdev);
                string imsg = icdev.ToString() + ",初始读写器失败!";
                throw new ApplicationException(imsg);
            }

            return icdev;
        }

        /// <summary>
        /// 检查读卡器操作卡密码
        /// </summary>
        /// <param name="icdev">读卡对象</param>
        /// <returns>true 成功,false 失败</returns>
        private bool of_check_icrw_pass(int icdev)
        {
            //检查密码
            StringBuilder strBuilder = new StringBuilder();
            // Failing to read the marker region closes the handle and throws instead of returning
            // false.
            if (srd_4442(icdev, 128, 7, strBuilder) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!");
            }
            string r_data = strBuilder.ToString();
            if (r_data.Length > 7) r_data = r_data.Substring(0, 7);
            byte[] blankBytes = new byte[7] { 255, 255, 255, 255, 255, 255, 255 };
            //判断掉标识符是否是正式卡信息CYDEVO
            if (r_data != "CYDEVO" && r_data.IndexOf(Encoding.Default.GetString(blankBytes)) < 0)//非正式卡
            {
                DialogResult result = MessageBox.Show("你的IC卡是新卡或是老版本系统发放的，\r\n如是老卡请确认是否将其转为当前系统发放的卡？\r\n注意：一经转换将不能再在原系统中使用，否则可能导致IC卡报废。\r\n是否继续？", "提示", MessageBoxButtons.YesNo);
                if (result == DialogResult.No)
                {
                    ic_exit(icdev);
                    return false;
                }
                else
                {
                    return of_convert_icrw_pass(icdev);
                }
            }
            else
            {

                //读取密码错误次数
                int counter = 0;
                // The counter prompt here closes the handle and returns false on "No", where
                // SetIcrwPass throws instead.
                if (rsct_4442(icdev, out counter) < 0)
                {
                    ic_exit(icdev);
                    throw new ApplicationException("读密码计数器失败!");
                }
                if (counter < 3) // 如果错误次数小于3次，提示用户不要多次尝试，防止密码被破坏
                {
                    DialogResult result;
                    result = MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString() + "次,少于正常的3次。\r\n可能是在其它设备上被错误读写。\r\n多次尝试不正确的密码可能导致IC卡报废。\r\n是否继续？", "提示", MessageBoxButtons.YesNo);
                    if (result == DialogResult.No)
                    {
                        ic_exit(icdev);
                        return false;
                    }
                }

                StringBuilder pscText = new StringBuilder();
                pscText.Append("000000");
                short iResult = -1;
                byte[] desData = Encoding.Default.GetBytes(pscText.ToString());
                byte[] hexData = new byte[4];
                iResult = asc_hex2(desData, hexData, 3);
                // Presents the fixed code that SetIcrwPass and of_convert_icrw_pass write. A
                // mismatch closes the handle and throws; a match returns true with the handle
                // still open.
                if (csc_4442(icdev, 3, hexData) != 0)
                {
                    ic_exit(icdev);
                    throw new ApplicationException("密码校验失败! 非法卡!");
                }
                return true;
            }
        }

        /// <summary>
        /// 制卡更改密码
        /// </summary>
        /// <param name="icdev">读卡对象</param>
        /// <returns>成功(读卡对象仍打开)或者失败(读卡对象被释放)</returns>
        private bool of_convert_icrw_pass(int icdev)
        {
            //检查密码
            StringBuilder strBuilder = new StringBuilder();
            // Refuses cards that already carry the marker, since they need no conversion.
            if (srd_4442(icdev, 128, 7, strBuilder) != 0)
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!");
            }
            string r_data = strBuilder.ToString();
            if (r_data.Length > 7) r_data = r_data.Substring(0, 7);
            if (r_data == "CYDEVO")
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("这已经是当前系统发放的卡，无需转换，请换卡！");
            }

            //读原密码
            strBuilder.Remove(0, strBuilder.Length);
            // Reads 7 bytes at offset 32, the start of the card-number field. A run of seven 255
            // bytes or text starting with the marker means no card data was ever written, so the
            // card is refused as empty.
            if (srd_4442(icdev, 32, 7, strBuilder) != 0)
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("读卡数据失败!不能写卡!");
            }

            string r_data2 = strBuilder.ToString();
            if (r_data2.Length > 7) r_data2 = r_data2.Substring(0, 7);
            byte[] blankBytes = new byte[7] { 255, 255, 255, 255, 255, 255, 255 };
            if (r_data2.ToString().IndexOf(Encoding.Default.GetString(blankBytes)) >= 0 || r_data2.ToString().IndexOf("CYDEVO") == 0)
            {
                dv_beep(icdev, 20);
                ic_exit(icdev);
                throw new ApplicationException("空卡不能转换，请换卡！");
            }

            //读取密码错误次数
            int counter = 0;
            if (rsct_4442(icdev, out counter) < 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("读密码计数器失败!");
            }
            if (counter < 3) // 如果错误次数小于3次，提示用户不要多次尝试，防止密码被破坏
            {
                DialogResult result;
                result = MessageBox.Show("你的IC卡操作密码尝试次数只有" + counter.ToString() + "次,少于正常的3次。\r\n可能是在其它设备上被错误读写。\r\n多次尝试不正确的密码可能导致IC卡报废。\r\n是否继续？", "提示", MessageBoxButtons.YesNo);
                if (result == DialogResult.No)
                {
                    ic_exit(icdev);
                    return false;
                }
            }

            // Conversion first presents the default code, then replaces it with the fixed code and
            // writes the marker. Each step closes the handle and throws if it fails, and success
            // returns true with the handle open for the caller.
            StringBuilder pscText = new StringBuilder();
            pscText.Append("FFFFFF");
            short iResult = -1;
            byte[] desData = Encoding.Default.GetBytes(pscText.ToString());
            byte[] hexData = new byte[4];
            iResult = asc_hex2(desData, hexData, 3);
            if (csc_4442(icdev, 3, hexData) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("密码校验失败! 请确认后台数据库中的IC卡标识设置正确!");
            }

            pscText.Remove(0, pscText.Length);
            pscText.Append("000000");
            desData = Encoding.Default.GetBytes(pscText.ToString());
            byte[] b1 = new byte[4];
            iResult = asc_hex2(desData, b1, 3);
            if (wsc_4442(icdev, 3, b1) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("改密码失败!");
            }

            // 写新数据
            strBuilder.Remove(0, strBuilder.Length);
            strBuilder.Append("CYDEVO\0");
            byte[] bWriteData = Encoding.Default.GetBytes(strBuilder.ToString());
            if (swr_4442(icdev, 128, 7, bWriteData) != 0)
            {
                ic_exit(icdev);
                throw new ApplicationException("写卡失败!");
            }
            return true;
        }

        public string GetKeyboardInput(ref string input, int length)
        {
            return string.Empty;
        }
    }
}
