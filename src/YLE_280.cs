/*
 * Drives a contactless card reader through native calls in YLE280_API.dll. It reads and writes a
 * member card's number, stored amount and password, switches a card's sector keys when issuing or
 * voiding it, and sounds the buzzer. Each public operation opens the port and authenticates sector
 * 2 through Init, then works on blocks 8, 9 and 10, or on block 11, the sector's last block. It
 * then closes the port in a finally block and resets _hDev to -1, so no connection survives
 * between calls. Results come back as strings, "0" on success or "失败#" followed by a message, and
 * the port and both keys come from the shared McContext.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MemoryCard
{
    /// <summary>
    /// The public operations report errors through their return string rather than by throwing,
    /// while Init signals every failure with an ApplicationException that these operations catch.
    /// </summary>
    class YLE_280 : RwBase, ICardRW
    {
        /// <summary>
        /// 控制字
        /// </summary>
        private byte[] _inCtrlWord = new byte[] { 0xFF, 0x07, 0x80, 0x69 };
        /// <summary>
        /// 产品硬件指针标识
        /// ＝　-1:未初化;0:打开通讯口成功
        /// </summary>
        private int _hDev = -1;
        /// <summary>
        /// 密钥标志
        /// </summary>
        private readonly byte _LoadMode = 0x00;

        /// <summary>
        /// Shared context that supplies the reader port (SParam.RWPort) and the two sector keys,
        /// RwPass and BaseRwPass, which Init loads and which MakCard and BlankOut swap on the card.
        /// </summary>
        private McContext _mcContext = McContext.GetMcContext();


        #region IC 卡读取方法
        /// <summary>
        /// 打开与读写器连接通讯口
        /// </summary>
        /// <param name="port">读写器连接通讯端口，USB口时该参数无效</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_Open(short port);

        /// <summary>
        /// 关闭通讯口
        /// </summary>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_Close();

        /// <summary>
        /// 读取卡的序列号
        /// </summary>
        /// <param name="SerialNo">读到的序列号</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_GetSerialNo([Out, MarshalAs(UnmanagedType.LPArray)]byte[] SerialNo);

        /// <summary>
        /// 选择卡
        /// </summary>
        /// <param name="SerialNo">选择卡的序列号,长度为4字节</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_SelectCard([MarshalAs(UnmanagedType.LPArray)]byte[] SerialNo);

        /// <summary>
        /// 请求卡，探测是否有卡在读卡器的天线范围内
        /// </summary>
        /// <param name="InMode">寻卡方式 1：探测视野范围内所有识读的卡 0：探测视野范围内处于停止状态下的卡 </param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_Request(int InMode);

        /// <summary>
        /// 验证密码
        /// </summary>
        /// <param name="InSectorNo">扇区号 0-15</param>
        /// <param name="InBlockNo">块号  0-63</param>
        /// <param name="InMode">扇区密钥标志 0表示密钥A  1表示密钥B</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_Authentication(int InSectorNo, int InBlockNo, int InMode);

        /// <summary>
        /// 装载密钥进密钥缓冲区
        /// </summary>
        /// <param name="InSectorNo">扇区号 0-15</param>
        /// <param name="InKey">写入的密钥，长度6字节</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_TransKey(int InSectorNo, [MarshalAs(UnmanagedType.LPArray)]byte[] InKey);

        /// <summary>
        /// 改变密钥控制字（制卡专用）
        /// </summary>
        /// <param name="InBlockNo">卡块号，每扇区最后一块</param>
        /// <param name="InKeyA">扇区密钥A</param>
        /// <param name="InKeyB">扇区密钥B</param>
        /// <param name="InCtrlWord">密钥控制字</param>
        /// <param name="InMode">0：装载密钥 1：断电装载</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_ModifyKey(int InBlockNo, [MarshalAs(UnmanagedType.LPArray)]byte[] InKeyA, [MarshalAs(UnmanagedType.LPArray)]byte[] InKeyB, [MarshalAs(UnmanagedType.LPArray)]byte[] InCtrlWord, int InMode);

        /// <summary>
        /// 读数据
        /// </summary>
        /// <param name="InBlockNo">块号 0-63</param>
        /// <param name="ReadBuf">读到的数据，长度16字节</param>
        /// <param name="InMode">密钥标志 0 密钥A验证 1 密钥B验证</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll",CharSet=CharSet.Ansi,SetLastError=true)]
        public static extern int YLE280_ReadBlock(int InBlockNo, [Out,MarshalAs(UnmanagedType.LPArray)]byte[] ReadBuf, int InMode);

        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="InBlockNo">块号 0-63</param>
        /// <param name="WriteBuf">写入的数据，长度16字节</param>
        /// <param name="InMode">密钥标志 0 密钥A验证 1 密钥B验证</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_WriteBlock(int InBlockNo, [MarshalAs(UnmanagedType.LPArray)]byte[] WriteBuf, int InMode);

        /// <summary>
        /// 打开蜂鸣器
        /// </summary>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_BuzzerOn();

        /// <summary>
        /// 关闭蜂鸣器
        /// </summary>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_BuzzerOff();

        /// <summary>
        /// 播放读卡音
        /// </summary>
        /// <param name="InTime">延时时间(单位：10毫秒)</param>
        /// <returns>0 成功，否则失败</returns>
        [DllImport("YLE280_API.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int YLE280_PlayBuzzer(int InTime);

       
        #endregion

        /// <summary>
        /// 1. 初始化卡
        /// </summary>
        /// <returns></returns>
        internal override uint Init(int pwdType)
        {
            // Steps run in a fixed order: open, request, read serial, select, load key,
            // authenticate. Each step throws ApplicationException on a nonzero result, and the
            // calling operation turns that into a failure string. pwdType 0 loads RwPass and any
            // other value loads BaseRwPass. On success the reader is left open with sector 2
            // authenticated, and closing is left to the caller's finally block.
            int hr = -1;
            // The serial number is read into a 10-byte buffer, and that same buffer is passed on
            // to SelectCard, whose import comment gives a 4-byte serial.
            byte[] cardSn = new byte[10];
            short iPort = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            // The port index from StringHelper is shifted up by one before both the range check
            // and the open call, so a value of 0 opens port 1; per the import's comment, USB
            // readers ignore the port.
            iPort++;
            if (iPort < 0)
                throw new ApplicationException("读写器参数未初始!");

            //1:打开设备
            _hDev = YLE280_Open(iPort);
            // _hDev keeps Open's return code. Any value other than 0 aborts here, but a positive
            // code still passes the _hDev >= 0 test in the callers' finally blocks, so Close is
            // called for it.
            if (_hDev != 0) throw new ApplicationException("初始读写器失败!");



            //开始寻卡
            if (YLE280_Request(1) != 0)
            {
                throw new ApplicationException("寻卡失败，请将卡放置到刷卡区域!");
            }

            //读卡片的序列号
            if (YLE280_GetSerialNo(cardSn) != 0)
            {
                throw new ApplicationException("读取卡序列号失败!");
            }


            //选择卡
            if (YLE280_SelectCard(cardSn) != 0)
            {
                throw new ApplicationException("选择卡片失败!");
            }

            //卡验证密钥
            byte[] key = pwdType == 0 ? _mcContext.SParam.RwPass : _mcContext.SParam.BaseRwPass;
            // Keys are loaded for sector 2, which holds blocks 8 to 11 at four blocks per sector
            // across blocks 0-63; every data block this class touches lies in that sector.
            hr = YLE280_TransKey(2, key);
            if (hr != 0)
            {
                throw new ApplicationException("装载密钥失败!");
            }

            // Authenticates block 8 with key A, since _LoadMode is 0. The read, write and
            // key-change calls that follow pass the same key flag and work inside this
            // authenticated sector.
            hr = YLE280_Authentication(2, 8, _LoadMode);
            if (hr != 0)
            {
                throw new ApplicationException("验证卡密码失败!");
            }

            // The return value is constant, because failures are signalled only by exceptions.
            return 1;
        }

        /// <summary>
        /// Reads block 8 as the card number by decoding its 16 bytes, cutting them at the first NUL
        /// past index 0 and stripping trailing NULs; for example, "10086" followed by eleven zero
        /// bytes yields "10086". Only when isRinging is "1", the buzzer plays 10 units on success
        /// and 50 on an ApplicationException. Other exceptions are logged and return a generic
        /// failure without sound.
        /// </summary>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            string ret = String.Empty;
            vipNo = String.Empty;
            try
            {
                int hr = -1;
                byte[] ReadBuf = new byte[16];
 
                // Init must come first because it opens the port and authenticates the sector, and
                // any of its failures land in the ApplicationException handler below.
                Init(0);
 
                hr = YLE280_ReadBlock(8, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                // Encoding.Default follows the machine's code page, so non-ASCII text decodes the
                // same only where the writing and reading machines share that code page.
                string cardStr = Encoding.Default.GetString(ReadBuf);
                int vInx = cardStr.IndexOf('\0');
                // A NUL at index 0 is not cut here, so the TrimEnd that follows only removes NULs
                // at the end.
                if (vInx > 0)
                {
                    cardStr = cardStr.Substring(0, vInx);
                }
                cardStr = cardStr.TrimEnd('\0');
                vipNo = cardStr;
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                // Ringing acts only while _hDev is 0, so a failure before the port opened plays no
                // sound even when isRinging is "1".
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                // Errors that are not ApplicationException, such as a failing native or
                // marshalling call, get a fixed message and are logged instead of being passed
                // back.
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                // Close is attempted whenever Open returned a non-negative code, and any exception
                // it throws is swallowed so the result string is still returned. Resetting _hDev
                // to -1 also disables Ringing until the next Init.
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Reads block 9, cuts it like the card number, decrypts it with StringHelper.Decrypt and
        /// parses an integer count of ten-thousandths; a decrypted "1234500" becomes 123.45. An
        /// empty decrypted string is accepted and gives 0, while a non-empty string that is not an
        /// integer throws the format error.
        /// </summary>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            string ret = String.Empty;
            vipAmt = String.Empty;
            try
            {
                int hr = -1;
                byte[] ReadBuf = new byte[16];
 
                Init(0);
 
                hr = YLE280_ReadBlock(9, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("读卡金额失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                string amtStr = Encoding.Default.GetString(ReadBuf);
                int vInx = amtStr.IndexOf('\0');
                if (vInx > 0)
                {
                    amtStr = amtStr.Substring(0, vInx);
                }
                amtStr = amtStr.TrimEnd('\0');
                amtStr = StringHelper.Decrypt(amtStr);

                int i = 0;
                if (!int.TryParse(amtStr, out i) && amtStr.Length > 0)
                {
                    throw new ApplicationException("卡内金额格式错误!");
                }
                // Decimal division keeps four implied decimal places, so 5 becomes 0.0005, and the
                // string form follows the current culture.
                decimal amt = (decimal)i / 10000;
                vipAmt = amt.ToString();
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Reads block 10 as the password. Unlike the number and amount, it is not cut at an inner
        /// NUL; only trailing NULs are removed, so any bytes after an embedded NUL stay in the
        /// result.
        /// </summary>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            string ret = String.Empty;
            vipPwd = String.Empty;
            try
            {
                int hr = -1;
                byte[] ReadBuf = new byte[16];
 
                Init(0);
 
                hr = YLE280_ReadBlock(10, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("读卡密码失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                string pwdStr = Encoding.Default.GetString(ReadBuf);
                vipPwd = pwdStr.TrimEnd('\0');
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Writes the trimmed card number to block 8 without checking what the card already holds.
        /// The text is encoded into a zeroed 16-byte buffer, so a longer encoding is cut to 16
        /// bytes and a shorter one is padded with zeros, which the read path strips again. A null
        /// vipNo throws NullReferenceException at Trim and ends in the generic failure branch.
        /// </summary>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            string ret = String.Empty;
            try
            {
                int hr = -1;
                Init(0);
                byte[] WriteBuf = new byte[16];
                byte[] sArr = Encoding.Default.GetBytes(vipNo.Trim());
                if (sArr.Length > 16) Array.Copy(sArr, WriteBuf, 16); else Array.Copy(sArr, WriteBuf, sArr.Length);
                hr = YLE280_WriteBlock(8, WriteBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Changes the amount only on the card whose block 8 matches vipNo. After the same NUL
        /// handling as ReadVipNo, the comparison ignores case under the invariant culture. The
        /// amount is then scaled by 10000, truncated to int, encrypted and written to block 9, the
        /// inverse of ReadVipAmt.
        /// </summary>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            string ret = String.Empty;
            try
            {
                int hr = -1;
                //先验证卡号
                string storeVipNo = null;
                byte[] ReadBuf = new byte[16];
                Init(0);

                hr = YLE280_ReadBlock(8, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                storeVipNo = Encoding.Default.GetString(ReadBuf);
                int vInx = storeVipNo.IndexOf('\0');
                if (vInx > 0)
                {
                    storeVipNo = storeVipNo.Substring(0, vInx);
                }
                storeVipNo = storeVipNo.TrimEnd('\0');
                // When the numbers differ, nothing is written and the mismatch message is
                // returned.
                if (!storeVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }
                // The cast truncates toward zero, so 12.34567 becomes 123456 and reads back as
                // 12.3456. A scaled value outside the int range makes the cast throw
                // OverflowException, which ends in the generic failure; the largest storable
                // amount is 214748.3647.
                int iAmt = (int)(vipAmt * 10000);
                storeVipNo = StringHelper.Encrypt(iAmt.ToString());
                ReadBuf = new byte[16];
 
                // Only the first 16 bytes of the encrypted text are kept, so a longer ciphertext
                // is written cut short.
                byte[] sArr = Encoding.Default.GetBytes(storeVipNo);
                if (sArr.Length > 16) Array.Copy(sArr, ReadBuf, 16); else Array.Copy(sArr, ReadBuf, sArr.Length);
                hr = YLE280_WriteBlock(9, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Writes the trimmed password to block 10 after checking that block 8 matches vipNo. Here
        /// the stored number is only stripped of trailing NULs and not cut at the first NUL as in
        /// ReadVipNo, so bytes after an inner NUL take part in the comparison.
        /// </summary>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            string ret = String.Empty;
            try
            {
                int hr = -1;
                byte[] ReadBuf = new byte[16];
                Init(0);
                string val = null;

                hr = YLE280_ReadBlock(8, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                val = Encoding.Default.GetString(ReadBuf);
                val = val.TrimEnd('\0');
                if (!val.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");
                }
                ReadBuf = new byte[16];

                byte[] sArr = Encoding.Default.GetBytes(vipPwd.Trim());
                if (sArr.Length > 16) Array.Copy(sArr, ReadBuf, 16); else Array.Copy(sArr, ReadBuf, sArr.Length);
                hr = YLE280_WriteBlock(10, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Issues a card. Init(1) authenticates sector 2 with BaseRwPass, and then block 11 is
        /// rewritten with RwPass as key A, BaseRwPass as key B and the _inCtrlWord control bytes.
        /// Init(0), used by every other operation, loads RwPass, the key written here as key A. The
        /// data blocks 8 to 10 are left untouched.
        /// </summary>
        public string MakCard(string isRinging)
        {
            string ret = String.Empty;
            try
            {
                int hr = -1;
                
 
                //先验证卡
                Init(1);

                hr = YLE280_ModifyKey(11, _mcContext.SParam.RwPass, _mcContext.SParam.BaseRwPass, _inCtrlWord, 0);
                if (hr != 0)
                {
                    throw new ApplicationException("更改读写密码失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Voids the card whose block 8 matches vipNo. It first swaps the keys of block 11 back,
        /// making BaseRwPass key A and RwPass key B, and then overwrites blocks 8, 9 and 10 with
        /// zeros on the session Init(0) authenticated. A failure at any step skips the steps after
        /// it; for example, a failed write of block 9 leaves blocks 9 and 10 unchanged while the
        /// keys are already swapped.
        /// </summary>
        public string BlankOut(string vipNo, string isRinging)
        {
            string ret = String.Empty;
            try
            {
                int hr = -1;
                byte[] ReadBuf = new byte[16];
                string val = null;

 
                //先验证卡
                Init(0);

 
                hr = YLE280_ReadBlock(8, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }
                val = Encoding.Default.GetString(ReadBuf);
                val = val.TrimEnd('\0');
                if (!val.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改!");
                }
                hr = hr = YLE280_ModifyKey(11, _mcContext.SParam.BaseRwPass, _mcContext.SParam.RwPass, _inCtrlWord, 0);
                if (hr != 0)
                {
                    throw new ApplicationException("还原出厂读写密码失败!");
                }
                // One fresh zeroed buffer serves all three writes, so each block ends as 16 zero
                // bytes, and ReadVipNo on that card would return an empty number.
                ReadBuf = new byte[16];
                hr = YLE280_WriteBlock(8, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }
                hr = YLE280_WriteBlock(9, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }
                hr = YLE280_WriteBlock(10, ReadBuf, _LoadMode);
                if (hr != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException ex)
            {
                if (isRinging == "1")
                {
                    Ringing(50);
                }
                StringBuilder sbTemp = new StringBuilder();
                sbTemp.Append("失败#");
                sbTemp.Append(ex.Message);
                ret = sbTemp.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try
                {
                    if (_hDev >= 0)
                    {
                        YLE280_Close();
                    }
                }
                catch (Exception)
                {
                }
                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Sounds the buzzer only while _hDev is 0, the open state set by Init, by switching it on,
        /// playing it for the given time and switching it off. Per the import's comment the time
        /// counts 10 ms units, so 10 is 100 ms and 50 is 500 ms. Return codes are ignored and
        /// exceptions are logged, so the buzzer never changes an operation's result.
        /// </summary>
        internal override void Ringing(int time)
        {
            try
            {
                if (_hDev == 0)
                {
                    YLE280_BuzzerOn();
                    YLE280_PlayBuzzer(time);
                    YLE280_BuzzerOff();
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog(ex);
            }
        }




        /// <summary>
        /// Returns success without touching the reader or the card.
        /// </summary>
        public string SetIcrwPass(string isRinging)
        {
            return "0";
        }

        
        /// <summary>
        /// Returns an empty string and leaves both input and length unused.
        /// </summary>
        public string GetKeyboardInput(ref string input, int length)
        {
            return String.Empty;
        }
    }
}
