/*
 * Drives a contactless card reader through the native mwpd_32.dll to keep a member's card number,
 * an encrypted stored-value amount and a password in three 16-byte blocks (8, 9 and 10) of a card.
 * Every public read or write operation follows the same sequence. Init opens the port, polls for a
 * card and authenticates against block 8. The operation then reads or writes blocks and the reader
 * beeps. A finally block closes the handle and resets _hDev to -1. Results come back as strings:
 * "0" on success, "失败#" plus the message for ApplicationException failures, and "失败#发生异常" for any
 * other exception, which is also logged.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MemoryCard
{
    /// <summary>
    /// Extends RwBase by overriding Init and Ringing; the card operations below depend on Init
    /// leaving an open, authenticated reader handle in the shared _hDev field.
    /// </summary>
    internal class X3_U110LM_M1 : RwBase, ICardRW
    {
        #region "X3_U110LM_M1内部函数声明"

        //打开串口
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int ic_init(Int16 port);

        //关闭串口
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 ic_exit(Int32 icdev);

        //得到状态数组
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 get_status(Int32 icdev, [MarshalAs(UnmanagedType.LPArray)] Byte[] state);

        //蜂鸣，参数在time的时间内循环蜂鸣，
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 dv_beep(Int32 icdev, Int16 time);

        //检测智能卡的在位情况
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 chk_card(Int32 icdev);

        //选择AT24c02的工作电压
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 setsc_md(Int32 icdev, Int16 mode);

        //把ASCII码转换为16进制码
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 asc_hex([MarshalAs(UnmanagedType.LPArray)] Byte[] asc, [MarshalAs(UnmanagedType.LPArray)] Byte[] hex, Int32 length);

        // 把16进制码转换为ASCII码
        [DllImport("mwpd_32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 hex_asc([MarshalAs(UnmanagedType.LPArray)] Byte[] hex, [MarshalAs(UnmanagedType.LPArray)] Byte[] asc, Int32 length);

        //得到设备版本号
        [DllImport("mwpd_32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern Int16 srd_ver(Int32 icdev, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] databuff);

        //得到设备版本号
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 lib_ver([MarshalAs(UnmanagedType.LPArray)] Byte[] ver);

        //SLE4442芯片的写函数
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 swr_4442(Int32 icdev, Int16 offset, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] w_string);

        //SLE4442芯片的读函数
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 srd_4442(Int32 icdev, Int16 offset, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] r_string);

        //SLE4442芯片的在位检测
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 chk_4442(Int32 icdev);

        //SLE4442校验函数
        [DllImport("mwpd_32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern Int16 csc_4442(Int32 icdev, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] p_string);

        //SLE4442芯片的写密码函数
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 wsc_4442(Int32 icdev, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] p_string);

        //SLE4442芯片的读密码函数
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rsc_4442(Int32 icdev, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] p_string);

        //SLE4442读专用存放器
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rsct_4442(Int32 icdev, out Byte counter);

        /**************************************************/
        //函数名称：rf_card
        //
        //功能描述：决定读写器是否已对射频卡片进行操作
        //
        //参数定义：_Snrlen 序列号长度；_Snr 序列号缓冲区
        //           
        //返回值
        //        0：读写器已对射频卡片进行操作
        //      负1：所有的射频卡D速超出射频cPU的响（通讯、初始化问题）
        //其他值：见附录
        /***************************************************/
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_card(Int32 icdev, Int16 mode, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] _Snr, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] _Snrlen);

        /**********************************************************/
        //函数名称：rf_authentication_key 
        //
        //功能描述：对块地址密码进行验证
        //
        //参数定义：
        //mode   密码验证模式
        //blocknr  被存取的块地址（0X00->0X3F）
        //key    6字节密码缓冲区
        //
        //返回值
        //0：读写器成功地对块地址密码进行验证
        //其值：参考附录A
        /*********************************************************/
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_authentication_key(Int32 icdev, Int16 mode, Int16 blocknr, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] key);

        /*********************************************************/
        //函数名称：rf_read
        //
        //功能描述：读数据块内容
        //
        //参数定义：
        //blocknr  被存取的块地址（0X00->0X3F）
        //***data  读数据缓冲区
        //
        //返回值
        //0：读写器成功读数据块内容
        //其值：见附录
        /************************************************************/
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_read(Int32 icdev, Int16 blocknr, [Out, MarshalAs(UnmanagedType.LPArray)] Byte[] data);

        /***************************************************************/
        //函数名称：rf_write
        //
        //功能描述：写数据块内容
        //
        //参数定义：
        //blocknr  被存取的块地址（0X00->0X3F）
        //***data  写数据缓冲区
        //
        //返回值
        //0：读写器成功地对数据块写操作
        //其值：见附录
        /***************************************************************/
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 rf_write(Int32 icdev, Int16 blocknr, [MarshalAs(UnmanagedType.LPArray)] Byte[] data);

        //液晶清屏 
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 lcd_clear(Int32 icdev);

        //语音提示功能
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 voice_display(Int32 icdev, Int16 number);

        //液晶显示字符
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 lcd_display_string(Int32 icdev, Int16 row, Int16 column, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] disp_buf);

        //输入密码
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 get_keyboard_input(Int32 icdev, Int16 pw_len, Int16 timeout, Int16 encrypt, [MarshalAs(UnmanagedType.LPArray)] Byte[] des_key, [MarshalAs(UnmanagedType.LPArray)] Byte[] data_buffer);

        /*
        关于cpu type B卡操作的函数
        cpu_reset 操作自动适应协议的CPU卡（TYPE B），建议用这个函数。
        cpu_protocol     操作自动适应协议的CPU卡（TYPE B）。
        */

        //复位CPU卡
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 cpu_reset(Int32 icdev, [MarshalAs(UnmanagedType.LPArray)] Byte[] data_buffer);

        //操作自动适应协议的CPU卡（TYPE B），通讯数据协议可以设置为256，不推荐使用（用cpu_reset来代替，后者直接传送CPU卡的反回值）
        [DllImport("mwpd_32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int16 cpu_protocol(Int32 icdev, Int16 len, [MarshalAs(UnmanagedType.LPArray)] Byte[] send_cmd, [MarshalAs(UnmanagedType.LPArray)] Byte[] receive_data);
        
        #endregion

        #region ICardRW 成员

        //读写器的状态初始化，返回值为执行的状态。0表完成，其他表示有错误
        internal override uint Init(int pwdType)
        {
            //返回值初始化
            Int16 rnt = -1;
            // errcode is never changed, so Init returns 0 whenever it returns at all; every
            // failure is reported by throwing ApplicationException, which the public methods turn
            // into a "失败#" result string.
            uint errcode = 0;
            //SNR = {UINT8 SAK，UINT8 UID，UIN8 分包数，UINT8 制造商代码}
            //struct MW_SNR 对应到这里的 SNR, Byte[5]
            Byte[] SNR = new Byte[5];
            // Both buffers exist only so rf_card has room to write the card's serial data; nothing
            // reads them after the search.
            Byte[] SNRLEN = new Byte[5];

            //1. 初始化读写器
            Int16 p = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            // A negative port number derived from the configured RWPort string stops
            // initialization before any native call, so _hDev stays -1 and the caller's Ringing
            // and ic_exit calls are skipped.
            if (p < 0)
                throw new ApplicationException("读写器参数未初始!");

            // The handle is stored in the field rather than a local so the caller's
            // rf_read/rf_write calls, Ringing and the finally block's ic_exit all use it; a
            // negative value means the port could not be opened.
            _hDev = ic_init(p);
            if (_hDev < 0)
                throw new ApplicationException("初始读写器失败!");
            
            //2.寻射频卡
            bool findKard = false;
            // Polls up to 100 times back to back with no delay and stops at the first rf_card
            // result of 0, so a card that is not in the field during these calls counts as a
            // failure.
            for (int i = 0; i < 100; i++)
            {
                //2.对射频卡进行操作
                rnt = rf_card(_hDev, 0, SNR, SNRLEN);

                if (rnt == 0)
                { 
                    findKard = true;
                    break;
                }
            }
            if(!findKard)
            {
                // rnt here is the code from the last of the 100 attempts. The port stays open
                // after this throw and is closed by the caller's finally block.
                throw new ApplicationException(string.Format("寻卡失败，请将卡放置到刷卡区域{0}", rnt));
            }

            //3.验证密码
            Byte[] key = new Byte[6];
            // Builds the six-byte key presented for block 8, with every byte set to 0xFF.
            for (int i = 0; i < 6; i++) key[i] = Byte.MaxValue;
            //校验第8块，模式=验证A密钥(密码由key[]确定)
            rnt = rf_authentication_key(_hDev, _LoadMode, 8, key);
            // Only block 8 is authenticated; the later reads and writes of blocks 8, 9 and 10 in
            // this class run only after this single check has returned 0.
            if (rnt != 0)
            {
                throw new ApplicationException("验证卡密码失败!");
            }
            return errcode;
        }

        /// <summary>
        /// Reads the card number from block 8. vipNo is assigned only after a successful read, so
        /// on any failure it stays empty and the returned string starts with "失败#".
        /// </summary>
        public string ReadVipNo(out string vipNo, string isRinging)
        {            
            //返回值
            string ret = string.Empty;
            vipNo = string.Empty;
            try
            {
                int rnt = -1;
                //1.初始化读写器
                Init(0);

                // Blocks are exchanged as 16-byte buffers, and rf_read fills this array.
                Byte[] rb16 = new Byte[16];

                //2再读块
                rnt = rf_read(_hDev, 8, rb16);

                if(rnt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                //3 响铃
                if(isRinging == "1")
                {
                    // A time value of 10 is passed to dv_beep on success and 50 in the
                    // ApplicationException handler.
                    Ringing(10);
                }

                string s = Encoding.Default.GetString(rb16);
                // Keeps only the text before the first zero byte. For example, the bytes of "A123"
                // followed by twelve zeros give "A123". When the first byte is zero, IndexOf
                // returns 0, the cut is skipped and only trailing zeros are removed, so an
                // all-zero block such as BlankOut writes yields an empty card number.
                int iLen = s.IndexOf('\0');
                if (iLen > 0)
                {
                    s = s.Substring(0, iLen);
                }
                vipNo = s.TrimEnd('\0');
                ret = "0";
            }
            catch (ApplicationException appEx)
            {
                //响铃
                if (isRinging == "1")
                {
                    // Runs before the finally block, so _hDev is still open and the beep can
                    // sound; if Init threw before ic_init succeeded, _hDev is -1 and Ringing does
                    // nothing.
                    Ringing(50);
                }
                
                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(appEx.Message);
                ret = sb.ToString();
            }
            catch (Exception ex)
            {
                // Exceptions other than ApplicationException produce this fixed text without a
                // beep and are written to the error log.
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                // Closing is wrapped so that a failure in ic_exit cannot replace the result
                // already chosen; resetting _hDev to -1 afterwards stops Ringing or a repeated
                // close from using the released handle.
                try { if (_hDev >= 0) ic_exit(_hDev); }
                catch (Exception) { }

                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Reads block 9, decrypts it and turns the stored integer, kept in units of 1/10000, into
        /// a decimal string in vipAmt.
        /// </summary>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            //返回值
            string ret = string.Empty;
            // vipAmt stays empty unless every step below succeeds.
            vipAmt = string.Empty;
            try
            {
                int rnt = -1;
                //1.初始化读写器
                Init(0);

                Byte[] rb16 = new Byte[16];

                //2再读块
                rnt = rf_read(_hDev, 9, rb16);

                if (rnt != 0)
                {
                    throw new ApplicationException("读卡金额失败!");
                }

                //3 响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                string s = Encoding.Default.GetString(rb16);
                int iLen = s.IndexOf('\0');
                if (iLen > 0)
                {
                    s = s.Substring(0, iLen);
                }
                s = s.TrimEnd('\0');
                //解密
                s = StringHelper.Decrypt(s);
                int iAmt = 0;
                // An empty decrypted string is accepted and leaves iAmt at 0, so a blank block
                // reads as amount "0"; non-empty text that is not an integer is reported as a
                // format error.
                if (!int.TryParse(s, out iAmt) && s.Length > 0)
                {
                    throw new ApplicationException("卡内金额格式错误!");
                }
                // Worked example: a stored "123456" gives 123456 / 10000M = 12.3456, returned as
                // "12.3456"; the decimal division keeps the fractional digits.
                decimal v = iAmt / 10000M;
                vipAmt = v.ToString();
                ret = "0";
            }
            catch (ApplicationException appEx)
            {
                //响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(appEx.Message);
                ret = sb.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try { if (_hDev >= 0) ic_exit(_hDev); }
                catch (Exception) { }

                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Reads the password text from block 10, with the same open, read, beep and close sequence
        /// as ReadVipNo.
        /// </summary>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            //返回值
            string ret = string.Empty;
            vipPwd = string.Empty;
            try
            {
                int rnt = -1;
                //1.初始化读写器
                Init(0);

                Byte[] rb16 = new Byte[16];

                //2再读块
                rnt = rf_read(_hDev, 10, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("读卡密码失败!");
                }

                //3 响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                // Unlike the card number and amount, the text is not cut at the first zero byte;
                // only trailing zeros are trimmed, so any bytes after an embedded zero stay in
                // vipPwd.
                string s = Encoding.Default.GetString(rb16);
                vipPwd = s.TrimEnd('\0');
                ret = "0";
            }
            catch (ApplicationException appEx)
            {
                //响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(appEx.Message);
                ret = sb.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try { if (_hDev >= 0) ic_exit(_hDev); }
                catch (Exception) { }

                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Writes the trimmed vipNo into block 8 without comparing it to what the card already
        /// holds.
        /// </summary>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            //返回值
            string ret = string.Empty;
            try
            {
                int rnt = -1;
                //1.初始化读写器
                Init(0);
                Byte[] rb16 = new Byte[16];

                // Encoding.Default uses the platform's default code page. Text longer than 16
                // bytes is cut to its first 16 bytes, and shorter text is padded by the zeros of
                // the fresh array. For example, "A123" becomes four bytes followed by twelve
                // zeros.
                Byte[] sArr = Encoding.Default.GetBytes(vipNo.Trim());
                if (sArr.Length > 16) Array.Copy(sArr, rb16, 16);
                else Array.Copy(sArr, rb16, sArr.Length);

                // The whole 16-byte block is sent, so the zero padding fully overwrites any longer
                // number stored before.
                rnt = rf_write(_hDev, 8, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }

                //3 响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                ret = "0";
            }
            catch (ApplicationException appEx)
            {
                //响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(appEx.Message);
                ret = sb.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try { if (_hDev >= 0) ic_exit(_hDev); }
                catch (Exception) { }

                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Stores a new balance in block 9 only after the number read from block 8 matches vipNo.
        /// </summary>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            //返回值
            string ret = string.Empty;
            try
            {
                int rnt = -1;

                string CardVipNo = null;
                Byte[] rb16 = new Byte[16];

                //1.初始化读写器
                Init(0);

                //2.写金额前，先判断卡号是否正确
                //a.先读卡号
                rnt = rf_read(_hDev, 8, rb16);
                // The card number is read back on the same authenticated handle before anything is
                // written.
                if (rnt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                CardVipNo = Encoding.Default.GetString(rb16);
                int iLen = CardVipNo.IndexOf('\0');
                if (iLen > 0)
                {
                    CardVipNo = CardVipNo.Substring(0, iLen);
                }
                // After trailing zeros are trimmed, the card number is compared with vipNo trimmed
                // of surrounding spaces, ignoring case under invariant-culture rules. A null vipNo
                // throws NullReferenceException there and ends in the "发生异常" result.
                CardVipNo = CardVipNo.TrimEnd('\0');

                //b.比较
                if (!CardVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");

                //加密 金额
                int iAmt = (int)(vipAmt * 10000);

                // The amount has just been scaled by 10000 and cast to int. For example, 12.3456
                // becomes 123456, and 1.23456 becomes 12345 because the cast drops the remaining
                // fraction. A scaled value outside the int range makes the cast throw
                // OverflowException, which ends in the generic failure. The integer's text is what
                // gets encrypted.
                CardVipNo = StringHelper.Encrypt(iAmt.ToString());

                // A new zeroed array replaces the one holding the card number so no bytes of it
                // remain after the encrypted text; encrypted text longer than 16 bytes is cut to
                // 16.
                rb16 = new Byte[16];
                Byte[] sArr = Encoding.Default.GetBytes(CardVipNo);
                if (sArr.Length > 16) Array.Copy(sArr, rb16, 16);
                else Array.Copy(sArr, rb16, sArr.Length);

                // Block 9 is written only after the match check above has passed.
                rnt = rf_write(_hDev, 9, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }

                //3 响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException appEx)
            {
                //响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(appEx.Message);
                ret = sb.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try { if (_hDev >= 0) ic_exit(_hDev); }
                catch (Exception) { }

                _hDev = -1;
            }
            return ret;
        }

        /// <summary>
        /// Uses the same check-then-write pattern as WriteVipAmt, storing the trimmed password in
        /// block 10 as plain text without encryption.
        /// </summary>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            //返回值
            string ret = string.Empty;
            try
            {
                int rnt = -1;
                string CardVipNo = null;
                Byte[] rb16 = new Byte[16];

                //1.初始化读写器
                Init(0);

                //2.写金额、密码前，先判断卡号是否正确
                //a.先读卡号
                rnt = rf_read(_hDev, 8, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                CardVipNo = Encoding.Default.GetString(rb16);
                int iLen = CardVipNo.IndexOf('\0');
                if (iLen > 0)
                {
                    CardVipNo = CardVipNo.Substring(0, iLen);
                }
                CardVipNo = CardVipNo.TrimEnd('\0');

                //b.比较
                if (!CardVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额!");

                rb16 = new Byte[16];
                // vipPwd must be non-null, since Trim on null throws and ends in the generic
                // "发生异常" result.
                Byte[] sArr = Encoding.Default.GetBytes(vipPwd.Trim());
                if (sArr.Length > 16) Array.Copy(sArr, rb16, 16);
                else Array.Copy(sArr, rb16, sArr.Length);

                // A non-zero result aborts with ApplicationException after the card number has
                // already been verified.
                rnt = rf_write(_hDev, 10, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }

                //3 响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException appEx)
            {
                //响铃
                if (isRinging == "1")
                {
                    Ringing(50);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(appEx.Message);
                ret = sb.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try { if (_hDev >= 0) ic_exit(_hDev); }
                catch (Exception) { }

                _hDev = -1;
            }
            return ret;
        }

        public string MakCard(string isRinging)
        {
            return "0";
        }

        /// <summary>
        /// Clears the card by writing zeros to blocks 8, 9 and 10, after checking that the card
        /// number matches vipNo.
        /// </summary>
        public string BlankOut(string vipNo, string isRinging)
        {
            string ret = string.Empty;
            try
            {
                int rnt = -1;

                Byte[] rb16 = new Byte[16];

                string CardVipNo = null;
                Init(0);

                //2.写金额、密码前，先判断卡号是否正确
                //a.先读卡号
                rnt = rf_read(_hDev, 8, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("读卡号失败!");
                }

                // Here only trailing zeros are trimmed, without the cut at the first zero byte
                // that the other readers use, so any bytes after an embedded zero remain part of
                // the compared number.
                CardVipNo = Encoding.Default.GetString(rb16).TrimEnd('\0');

                //b.比较
                if (!CardVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改!");

                rb16 = new Byte[16];
                // The same all-zero array is written to each block in turn, and the writes stop at
                // the first failure. A failure at block 9 or 10 therefore leaves the earlier
                // blocks already cleared.
                rnt = rf_write(_hDev, 8, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("写卡号失败!");
                }
                rnt = rf_write(_hDev, 9, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("写卡金额失败!");
                }
                rnt = rf_write(_hDev, 10, rb16);
                if (rnt != 0)
                {
                    throw new ApplicationException("写卡密码失败!");
                }

                //3 响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }
                ret = "0";
            }
            catch (ApplicationException appEx)
            {
                //响铃
                if (isRinging == "1")
                {
                    Ringing(10);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("失败#");
                sb.Append(appEx.Message);
                ret = sb.ToString();
            }
            catch (Exception ex)
            {
                ret = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                try { if (_hDev >= 0) ic_exit(_hDev); }
                catch (Exception) { }

                _hDev = -1;
            }
            return ret;
        }

        //响铃
        internal override void Ringing(int time)
        {
            try
            {
                // Beeps only while a handle is open, so callers must invoke it before the finally
                // block resets _hDev. Exceptions from the native call are logged rather than
                // thrown, so a failed beep never changes an operation's result.
                if (_hDev >= 0)
                    dv_beep(_hDev, (Int16)time);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog(ex);
            }
        }

        public string SetIcrwPass(string isRinging)
        {
            return "0";
        }

        public string GetKeyboardInput(ref string input, int length)
        {
            return string.Empty;
        }

        #endregion

        //卡操作相关成员变量
        private int _hDev = -1;
        /// <summary>
        /// Passed as the mode argument of rf_authentication_key in Init; it is readonly and fixed
        /// at 0 here.
        /// </summary>
        readonly private byte _LoadMode = 0;

        /// <summary>
        /// Fetched once when the instance is created; Init reads SParam.RWPort from it to choose
        /// the port number.
        /// </summary>
        private McContext _mcContext = McContext.GetMcContext();
    }
}
