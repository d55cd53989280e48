/*
 * Drives a USB RF card reader through the native mwrf32.dll to keep member-card data in sector 2
 * of a Mifare card: the card number in block 8, the encrypted balance in block 9 and the password
 * in block 10, each a 16-byte block. Each card operation calls Init to open the device, load a
 * key, poll for a card and authenticate, then reads or writes its blocks and beeps if asked. It
 * returns "0" or a "失败#" message. Its finally block resets and closes the device and clears the
 * handle, so every operation opens its own connection. MakCard and BlankOut switch the sector key
 * between the two configured passwords.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MemoryCard
{
    /// <summary>
    /// X86读卡器U-010-M3读卡器类
    /// </summary>
    internal class RW_X86_MW_U010_M3 : RwBase, ICardRW
    {
        #region DLL方法声明
        //---- 函数原型声明 -------

        //初始化读卡
        //参数: port -- USB口号,  baud -- 波特率
        //返回: 0=OK, 0>Error,  
        [DllImport("mwrf32.dll")]
        public static extern short rf_init(int port, int baud);

        //把读写密码载入密码器
        //参数: icdev -- 连接标识 , mode -- 模式, sec -- 扇区 , nKey -- 密码
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_load_key(short icdev, byte mode, byte sec, byte[] nKey);

        //寻卡
        //参数: icdev -- 连接标识 , mode -- 模式, 
        //参数: Snr -- 卡片系列号
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_card(short icdev, byte mode, ref uint Snr);


        //卡验证
        //参数: icdev -- 连接标识 ,  mode -- 模式, sec -- 扇区
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_authentication(short icdev, byte mode, byte sec);//卡验证

        //读取卡数据
        //参数: icdev -- 连接标识 , adr -- 块地址(0--63), data -- 16字节数据
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_read(short icdev, byte adr, [Out(), MarshalAs(UnmanagedType.LPArray, SizeConst = 16)]  byte[] data);

        //重低天线电平,释放天线
        //参数: icdev -- 连接标识,p_time延时时间* 5ms
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_reset(short icdev, ushort p_time);

        //关闭连接
        //参数: icdev -- 连接标识
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_exit(short icdev);

        //写卡信息
        //参数: icdev -- 连接标识, adr -- 块地址(0--63), data -- 写入16字节数据
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_write(short icdev, byte adr, byte[] data);

        //写卡信息
        // 参数: icdev -- 连接标识, Snr -- 卡片系列号,
        //adr -- 块地址(0--63), data -- 写入16字节数据
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_check_write(short icdev, uint Snr, byte mode, byte adr, byte[] data);

        //修改控制字节(唯一能修改密码A B的方法)
        //参数: icdev -- 连接标识, set -- 扇区, 
        //  keyA --  密码A 6字节, b0 b1 b2 b3 bk -- 控制字节
        // keyB 密码B 6字节
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_changeb3(short icdev, byte set, byte[] keyA, byte b0, byte b1, byte b2, byte b3, byte bk, byte[] keyB);

        //设备蜂鸣报警
        //参数: icdev -- 连接标识 , p_time --  蜂鸣时间, 单位 5ms
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_beep(short icdev, ushort p_time);

        //读取卡数据,长度16个字节
        //参数: icdev -- 连接标识 ,
        //  adr   -- 块地址,
        //  data -- 读出16字节数据
        //返回: 0=OK, 0>Error
        [DllImport("mwrf32.dll")]
        public static extern short rf_read_hex(short icdev, byte adr, [Out(), MarshalAs(UnmanagedType.LPArray, SizeConst = 16)]  byte[] data);

        #endregion

        /// <summary>
        /// Device handle from rf_init, shared by Init, Ringing and the running operation; -1 means
        /// no open device. Static fields are initialised before instance fields, so this starts at
        /// -1 even though INVALID_HANDLE_VALUE is declared after it.
        /// </summary>
        private short _hDev = INVALID_HANDLE_VALUE;
        private static readonly short INVALID_HANDLE_VALUE = -1;//-1为无效端口
        /// <summary>
        /// Mifare one 密码载入方式
        /// 0－ Key:A型密码 1－Key:B型密码
        /// </summary>
        private readonly byte _LoadMode = 0;//寻卡和验证时都使用A型密码
        /// <summary>
        /// Supplies the reader settings read through SParam: port, baud rate and the two sector
        /// passwords RwPass and BaseRwPass.
        /// </summary>
        private McContext _mcContext = McContext.GetMcContext();


        /// <summary>
        /// 初始化会员卡内码控制器
        /// </summary>
        internal override uint Init(int pwdType)
        {
            // Filled in by rf_card; it stays 0 only on the path where no card is found, and that
            // path throws.
            uint snr = 0;

            //rf_init
            short port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            // A negative result from GetPortNum is treated as reader settings that were never set,
            // so no device is opened.
            if (port < 0) throw new ApplicationException("读写器参数未初始!");
            // rf_init returns the connection handle on success and a negative code on failure. The
            // code is put into the message before the field is reset to -1, because the reset
            // overwrites it.
            _hDev = rf_init(port, _mcContext.SParam.RWBaudRate);
            if (_hDev < 0)
            {
                string msg = _hDev.ToString() + ",初始读写器失败!";
                _hDev = INVALID_HANDLE_VALUE;
                throw new ApplicationException(msg);
            }

            //rf_load_key是载入验证卡密码
            byte[] key = (pwdType == 0 ? _mcContext.SParam.RwPass : _mcContext.SParam.BaseRwPass);
            // Loads the key for sector 2, the sector that holds blocks 8 to 10. A pwdType of 0
            // selects RwPass and any other value selects BaseRwPass, which MakCard uses before the
            // card's key A has been changed to RwPass.
            short st = rf_load_key(_hDev, _LoadMode, 2, key);
            if (st != 0)
            {
                throw new ApplicationException("载入密码失败!");
            }

            //rf_authentication
            //因为有时寻卡不稳定，会发生灯亮而不滴的现象。故增加寻卡次数
            bool bResult = false;
            // Polls up to 100 times and stops at the first success. After 100 misses, st keeps the
            // last status, which goes into the error text.
            for (int i = 0; i < 100; i++)
            {
                st = rf_card(_hDev, 0, ref snr);
                if (st == 0)
                {
                    bResult = true;
                    break;
                }
            }

            if (!bResult)
            {
                throw new ApplicationException(
                    string.Format("寻卡失败，请将卡放置到刷卡区域{0}", st));
            }

            //认证密码
            st = rf_authentication(_hDev, _LoadMode, 2);
            // Authenticates sector 2 with the key loaded above; the block reads and writes in
            // every operation depend on this step succeeding.
            if (st != 0)
            {
                throw new ApplicationException("验证卡密码失败!");
            }

            // The card serial number; no method in this class uses it.
            return snr;
        }

        /// <summary>
        /// 读取卡号
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            // Result protocol shared by every operation: "0" on success; "失败#" plus the message of
            // an ApplicationException raised by a failed step; or "失败#发生异常" for any other
            // exception, which is also logged.
            string retVal = string.Empty;
            vipNo = string.Empty;

            try
            {
                int st = -1;
                byte[] data = new byte[16];

                // Opens the device with the RwPass key. Any failure here throws
                // ApplicationException and goes straight to the failure beep and message, skipping
                // the read.
                Init(0);

                //读卡号
                st = rf_read(_hDev, 8, data);
                // rf_read fills data with the 16 bytes of block 8. A non-zero status counts as
                // failure, and the finally block still closes the device.
                if (st != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                //返回读取到的值                
                string s = Encoding.Default.GetString(data);
                // Cuts the text at the first NUL, so bytes after it are ignored; for example
                // "A123" followed by twelve zero bytes gives "A123". An all-zero block has its NUL
                // at index 0, so the cut is skipped and TrimEnd below yields an empty string.
                int index = s.IndexOf('\0');
                if (index > 0)
                {
                    s = s.Substring(0, index);
                }

                vipNo = s.TrimEnd('\0');
                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    // The longer beep marks a failed step, and it only sounds for
                    // ApplicationException; other exceptions return without a beep.
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
                // Exceptions that are not ApplicationException, such as a missing mwrf32.dll or a
                // null argument, are logged through LogWriter and reported with fixed text instead
                // of their own message.
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    // Runs after success and failure alike. Errors from these native calls are
                    // dropped, and the handle is cleared afterwards so the next operation cannot
                    // reuse a closed connection.
                    rf_reset(_hDev, 10);
                    rf_exit(_hDev);
                }
                catch (Exception)
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 读取会员卡的余额
        /// </summary>
        /// <param name="vipAmt">余额</param>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            string retVal = string.Empty;
            vipAmt = string.Empty;

            try
            {
                int st = -1;
                byte[] data = new byte[16];

                Init(0);

                //读金额
                st = rf_read(_hDev, 9, data);
                if (st != 0)
                {
                    throw new ApplicationException("读卡金额失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                //返回读取到的值
                string s = Encoding.Default.GetString(data);
                int index = s.IndexOf('\0');
                if (index > 0)
                {
                    s = s.Substring(0, index);
                }
                s = s.TrimEnd('\0');
                // The block holds the StringHelper.Encrypt output written by WriteVipAmt, so it is
                // decrypted back to the integer text before parsing.
                s = StringHelper.Decrypt(s);
                int amt = 0;
                // A blank block reads as a zero balance; text that won't parse is an error.
                if (!int.TryParse(s, out amt) && s.Length > 0)
                {
                    throw new ApplicationException("卡内金额格式错误!");
                }
                // The stored value is the balance in ten-thousandths: 125000 becomes 12.5, and 0
                // (also what a blank block gives) stays 0.
                decimal d = (decimal)amt / 10000;
                // decimal.ToString uses the current culture, so the decimal separator in the
                // returned text follows the machine's settings.
                vipAmt = d.ToString();

                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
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
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 读取会员卡的密码
        /// </summary>
        /// <param name="vipPwd">密码</param>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            string retVal = string.Empty;
            vipPwd = string.Empty;

            try
            {
                int st = -1;
                byte[] data = new byte[16];

                Init(0);

                //读密码
                st = rf_read(_hDev, 10, data);
                if (st != 0)
                {
                    throw new ApplicationException("读卡密码失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                //返回读取到的值
                string s = Encoding.Default.GetString(data);
                // Only trailing NULs are removed here, whereas the number and amount reads also
                // cut at the first NUL.
                vipPwd = s.TrimEnd('\0');

                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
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
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 写卡号
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            string retVal = string.Empty;

            try
            {
                int st = -1;

                Init(0);

                //写卡号
                byte[] data = new byte[16];
                // The trimmed number is encoded with Encoding.Default, the same encoding the reads
                // use, and fitted into a zero-filled block. Up to 16 bytes are copied and the rest
                // stay 0, so a 4-byte number is followed by 12 NULs that the reads strip. Longer
                // input is cut to its first 16 bytes. A null vipNo throws here and ends as the
                // generic failure.
                byte[] noBytes = Encoding.Default.GetBytes(vipNo.Trim());
                if (noBytes.Length > 16) Array.Copy(noBytes, data, 16);
                else Array.Copy(noBytes, data, noBytes.Length);
                // Written without reading block 8 first, so any number already on the card is
                // overwritten.
                st = rf_write(_hDev, 8, data);
                if (st != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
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
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 写会员卡的余额
        /// </summary>
        /// <param name="vipNo">卡号，会游卡金额时先验证卡号是否正确</param>
        /// <param name="vipAmt">余额</param>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            string retVal = string.Empty;

            try
            {
                int st = -1;
                string s = null;
                byte[] data = new byte[16];
                Init(0);

                //验证卡号是否一致
                st = rf_read(_hDev, 8, data);
                if (st != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                s = Encoding.Default.GetString(data);
                int index = s.IndexOf('\0');
                if (index > 0)
                {
                    s = s.Substring(0, index);
                }
                s = s.TrimEnd('\0');
                // The card number is decoded the way ReadVipNo does it and compared
                // case-insensitively with the trimmed vipNo. A different card stops the operation
                // before block 9 is touched.
                if (!s.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }

                //写入卡的余额
                int amt = (int)(vipAmt * 10000);

                // The cast above scales to ten-thousandths and truncates toward zero, so 12.34567
                // becomes 123456. A balance outside int range, above 214748.3647, makes the cast
                // throw OverflowException, which ends as the logged generic failure. The digits
                // are then encrypted, and ReadVipAmt reverses that.
                string amtText = StringHelper.Encrypt(amt.ToString());
                // A fresh zeroed buffer replaces the one still holding the card number, so no
                // bytes from block 8 carry into block 9 when the encrypted text is shorter than 16
                // bytes.
                data = new byte[16];
                byte[] amtBytes = Encoding.Default.GetBytes(amtText);
                if (amtBytes.Length > 16) Array.Copy(amtBytes, data, 16);
                else Array.Copy(amtBytes, data, amtBytes.Length);

                st = rf_write(_hDev, 9, data);
                if (st != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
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
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 写会员卡的密码
        /// </summary>
        /// <param name="vipNo">卡号，会游卡金额时先验证卡号是否正确</param>
        /// <param name="vipPwd">密码</param>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            string retVal = string.Empty;

            try
            {
                int st = -1;
                byte[] data = new byte[16];
                Init(0);

                //验证卡号是否一致
                string s = null;
                st = rf_read(_hDev, 8, data);
                if (st != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                s = Encoding.Default.GetString(data);
                // Only trailing NULs are trimmed before the comparison; a number written by
                // WriteVipNo, padded with zeros, matches.
                s = s.TrimEnd('\0');
                if (!s.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }

                //写卡的密码
                data = new byte[16];
                // Stored as plain encoded text rather than encrypted like the amount, and cut to
                // 16 bytes.
                byte[] pwdBytes = Encoding.Default.GetBytes(vipPwd.Trim());
                if (pwdBytes.Length > 16) Array.Copy(pwdBytes, data, 16);
                else Array.Copy(pwdBytes, data, pwdBytes.Length);

                st = rf_write(_hDev, 10, data);
                if (st != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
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
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 超级解密
        /// </summary>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string MakCard(string isRinging)
        {
            string retVal = string.Empty;

            try
            {
                // Authenticates with BaseRwPass through Init(1), then rewrites the sector 2
                // trailer with key A set to RwPass and key B set to BaseRwPass. After that, the
                // Init(0) used by the read and write operations can open the card.
                int st = -1;

                //先用密码动态库的密码
                Init(1);

                //改变卡的读写密码
                st = rf_changeb3(_hDev, 2, _mcContext.SParam.RwPass, 0, 0, 0, 1, 0, _mcContext.SParam.BaseRwPass);
                if (st != 0)
                {
                    throw new ApplicationException("更改读写密码失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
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
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 还原卡
        /// </summary>
        /// <param name="vipNo">要还原的会员卡号</param>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string BlankOut(string vipNo, string isRinging)
        {
            string retVal = string.Empty;

            try
            {
                int st = -1;
                byte[] data = new byte[16];
                string s = null;

                //用系统密码进入
                Init(0);

                //验证卡号是否一致
                st = rf_read(_hDev, 8, data);
                if (st != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                s = Encoding.Default.GetString(data);
                s = s.TrimEnd('\0');
                // The number is checked before anything changes, so a card with a different number
                // is left untouched.
                if (!s.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("写的卡号与卡的卡号不一致，不能修改!");
                }

                //将卡的读写密码改为基础密码
                //修改扇区内块0、1、2的密码A控制权;用于密码密钥使用
                st = rf_changeb3(_hDev, 2, _mcContext.SParam.BaseRwPass, 0, 0, 0, 1, 0, _mcContext.SParam.RwPass);
                // The reverse of MakCard: key A becomes BaseRwPass and key B becomes RwPass. Once
                // this succeeds the key stays changed even if a clearing write below fails, and
                // the card then needs Init(1) rather than Init(0) to authenticate.
                if (st != 0)
                {
                    throw new ApplicationException("还原出厂读写密码失败!");
                }

                //将会员卡卡号,会员卡金额,会员卡密码全部清空
                data = new byte[16];
                // One all-zero buffer clears the number, amount and password blocks in that order,
                // and the first failed write stops the rest. The reads then return an empty
                // number, a zero balance and an empty password.
                st = rf_write(_hDev, 8, data);
                if (st != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }
                st = rf_write(_hDev, 9, data);
                if (st != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }
                st = rf_write(_hDev, 10, data);
                if (st != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }

                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                retVal = "0";

            }
            catch (ApplicationException ex)
            {
                //读写成功后是否响铃1响铃，0不响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.Append("失败");
                sbMessage.Append("#");
                sbMessage.Append(ex.Message);
                retVal = sbMessage.ToString();
            }
            catch (Exception ex)
            {
                retVal = "失败#发生异常";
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
                {

                }
                _hDev = INVALID_HANDLE_VALUE;
            }

            return retVal;
        }

        /// <summary>
        /// 蜂鸣报警
        /// </summary>
        /// <param name="time">响铃时间ms</param>
        internal override void Ringing(int time)
        {
            try
            {
                // Callers here pass 10 on success and 50 on failure. The status from rf_beep is
                // not checked and only exceptions are logged, so a failed beep never changes an
                // operation's result.
                rf_beep(_hDev, (ushort)time);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog(ex);
            }
        }

        /// <summary>
        /// 设置读写设备的密码
        /// </summary>
        /// <param name="isRinging">读写成功后是否响铃1响铃，0不响铃</param>
        /// <returns></returns>
        public string SetIcrwPass(string isRinging)
        {
            return "0";
        }

        /// <summary>
        /// 读取设备上键盘输入的数字
        /// </summary>
        /// <param name="input">输入的字符串</param>
        /// <param name="length">输入的长度</param>
        /// <returns></returns>
        public string GetKeyboardInput(ref string input, int length)
        {
            return string.Empty;
        }

    }
}
