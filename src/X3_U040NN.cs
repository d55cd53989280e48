/*
 * Drives a USB card reader through a native DLL to keep a member card number, an encrypted amount
 * and a password in blocks 8, 9 and 10 of a contactless card, and to change the key held in block
 * 11. Each card operation opens the reader and card and authenticates sector 2 through Init, does
 * its block reads and writes on the shared _handle, and closes everything through Exit in a
 * finally block, so no session outlasts one call. Results are strings: "0" on success, "失败#" plus
 * a message on failure, with beeps when isRinging is "1".
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MemoryCard
{
    class X3_U040NN : RwBase, ICardRW
    {
        #region DLL函数声明
        [DllImport("mwReader.dll", CharSet =CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int getErrDescription(int errcode, int languageCode, StringBuilder message);

        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwDevOpen(string port, string paras, out IntPtr handle);       

        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwOpenCard(IntPtr icdev, int openMode, byte[] cardUid);
       
        
        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int BinToHex(byte[] src, StringBuilder dst, int srcLen);  

        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwMifareAuthHex(IntPtr icdev, int mode, int sectorNo, string strKey);

        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwMifareRead(IntPtr icdev, int blockNo, byte[] blockData);

        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwMifareWrite(IntPtr icdev, int blockNo, byte[] blockData);
        
        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwDevBeep(IntPtr handle, int beepTimes, int interval, int time);

        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwHalt(IntPtr icdev);
        
        [DllImport("mwReader.dll", CharSet =CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwDevClose(IntPtr handle);

        [DllImport("mwReader.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int mwPassGetInputExt(IntPtr icdev, int ctime, int cmd, int passwordLen, byte[] cpass);
       
        #endregion

        /// <summary>
        /// Native device handle shared by every method. Init or GetKeyboardInput sets it, and it is
        /// reset to zero on close, so calls that overlap on one instance share this one field.
        /// </summary>
        IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// Supplies SParam, whose RwPass and BaseRwPass key bytes are used by Init, MakCard and
        /// BlankOut.
        /// </summary>
        McContext _mcContext = McContext.GetMcContext();

        /// <summary>
        /// Asks the DLL to turn a negative return code into text; language code 0 is passed.
        /// </summary>
        private string GetErrorMsg(int rst)
        {
            StringBuilder msg = new StringBuilder(256);
            getErrDescription(rst, 0, msg);
            return msg.ToString();
        }

        /// <summary>
        /// Halts the card, then closes the reader. Resetting the handle to zero makes a repeated
        /// call do nothing.
        /// </summary>
        private void Exit()
        {
            if (_handle != IntPtr.Zero)
            {
                mwHalt(_handle);
                mwDevClose(_handle);
                _handle = IntPtr.Zero;
            }
        }
        
        /// <summary>
        /// Returns the text before the first zero byte. len tracks the last non-zero index, so
        /// {0x41, 0x42, 0, 0x43} gives len 1 and decodes two bytes. A leading zero gives an empty
        /// string, and bytes after the first zero are ignored.
        /// </summary>
        private string GetString(byte[] data)
        {
            int len = -1;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0)
                    break;
                else
                    len = i;
            }

            if (len == -1)
                return string.Empty;

            return Encoding.Default.GetString(data, 0, len + 1);
        }

        /// <summary>
        /// Builds a 16-byte block. Shorter text is zero-padded: a 3-byte string fills bytes 0–2 and
        /// the rest stay zero. Exactly 16 bytes are returned as encoded, and longer text yields an
        /// all-zero block, which is why callers check the byte count first.
        /// </summary>
        private byte[] GetBytes(string msg)
        {
            byte[] data = Encoding.Default.GetBytes(msg);
            if (data.Length > 16)
                return new byte[16];
            else if (data.Length < 16)
            {
                byte[] result = new byte[16];
                Array.Copy(data, result, data.Length);
                return result;
            }

            return data;
        }

        /// <summary>
        /// Opens the reader over USB, opens the card into a 10-byte UID buffer, and authenticates
        /// sector 2 with key mode 0. Any negative return throws ApplicationException, which the
        /// callers turn into a "失败#" result. pwdType 0 selects RwPass; any other value selects
        /// BaseRwPass.
        /// </summary>
        internal override uint Init(int pwdType)
        {
            _handle = IntPtr.Zero;
            int rst = mwDevOpen("USB", string.Empty, out _handle);
            if (rst < 0)
                throw new ApplicationException("打开读卡器失败#" + GetErrorMsg(rst));

            byte[] uid=new byte[10];
            rst = mwOpenCard(_handle, 1, uid);
            if (rst <0)
                throw new ApplicationException("打开卡片失败#" + GetErrorMsg(rst));

            byte[] pass = pwdType == 0 ? _mcContext.SParam.RwPass : _mcContext.SParam.BaseRwPass;

            string keyStr = string.Empty;

            for (int i = 0; i < pass.Length; i++)
            {
                // Each key byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
                // PadLeft keeps bytes below 0x10 two characters long.
                keyStr += Convert.ToString(pass[i], 16).PadLeft(2, '0');
            }

           rst= mwMifareAuthHex(_handle, 0, 2, keyStr);
           if (rst < 0)
               throw new ApplicationException("密码验证失败#" + GetErrorMsg(rst));
           
            return 0;
        }

        internal override void Ringing(int time)
        {
            // Beeps three times with interval 2. Callers pass 3 after success and 6 after failure.
            mwDevBeep(_handle, 3, 2, time);
        }

        /// <summary>
        /// 读卡号
        /// </summary>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            int rst;
            byte[] result = new byte[16];
            string cardResult = string.Empty;
            vipNo = string.Empty;
            // Only ApplicationException is turned into a result string in the read methods; any
            // other exception propagates after Exit has run.
            try
            {
              
                Init(0);

                // Block 8 holds the card number. Blocks 8–11 form sector 2 of the card, the sector
                // Init authenticates.
                rst = mwMifareRead(_handle, 8, result);

                if (rst < 0)
                    throw new ApplicationException("读卡号失败#" + GetErrorMsg(rst));

                if (isRinging == "1")
                    Ringing(3);

                vipNo =GetString(result);

                cardResult = "0";
            }
            catch (ApplicationException ax)
            {
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            finally
            {
                Exit();
            }

            return cardResult;
        }

        /// <summary>
        /// 读余额
        /// </summary>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            int rst;
            byte[] result = new byte[16];
            string cardResult = string.Empty;
            vipAmt = string.Empty;

            try
            {
                Init(0);

                rst =mwMifareRead(_handle, 9, result);

                if (rst < 0)
                    throw new ApplicationException("读卡金额失败#" + GetErrorMsg(rst));

                if (isRinging == "1")
                    Ringing(3);

                // The block holds an encrypted integer count of ten-thousandths: a stored
                // "1234500" decrypts and parses to 1234500, which divides to 123.45.
                string strAmt = GetString(result);

                strAmt = StringHelper.Decrypt(strAmt);
                decimal amt;
                // An empty decrypted string skips the throw and leaves amt at 0, so a blank block
                // reads as "0".
                if (!decimal.TryParse(strAmt, out amt) && strAmt.Length > 0)
                    throw new ApplicationException("读卡金额失败#卡内金额格式错误");
                amt /= 10000;

                vipAmt = amt.ToString();

                cardResult = "0";
            }
            catch (ApplicationException ax)
            {
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            finally
            {
                Exit();
            }
            return cardResult;
        }

        /// <summary>
        /// 读卡密码
        /// </summary>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            int rst;
            byte[] result = new byte[16];
            string cardResult = string.Empty;
            vipPwd = string.Empty;
            try
            {
                Init(0);

                // Block 10 holds the password, which is returned as stored, with no decryption.
                rst = mwMifareRead(_handle, 10, result);

                if (rst < 0)
                    throw new ApplicationException("读卡密码失败#" + GetErrorMsg(rst));

                if (isRinging == "1")
                    Ringing(3);

                vipPwd = GetString(result);
                cardResult = "0";
            }
            catch (ApplicationException ax)
            {
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            finally
            {
                Exit();
            }
            return cardResult;
        }

        /// <summary>
        /// 写卡号
        /// </summary>
        public string WriteVipNo(string vipNo, string isRinging)
        {
             int rst;
             // The length check runs before the try. An over-long number therefore throws
             // ApplicationException to the caller instead of returning a "失败#" string, and the
             // reader is never opened.
             if (Encoding.Default.GetByteCount(vipNo) > 16)
                 throw new ApplicationException("写卡号长度超长");
                byte[] vipNodata = GetBytes(vipNo);
            string cardResult = string.Empty;

            try
            {
                
                Init(0);

                // Unlike the read methods, this write beeps only on failure, and any other
                // exception is logged and reported as "失败#发生异常".
                rst = mwMifareWrite(_handle, 8, vipNodata);

                if (rst < 0)
                    throw new ApplicationException("写卡号失败#" + GetErrorMsg(rst));

                cardResult = "0";
            }
            catch (ApplicationException ax)
            {
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            catch (Exception ex)
            {
                cardResult = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                Exit();
            }

            return cardResult;
        }

        /// <summary>
        /// 写余额
        /// </summary>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            string cardResult = string.Empty;
            byte[] resultTemp = new byte[16];
            try
            {
                Init(0);

                // Block 8 is read back and compared case-insensitively with vipNo, so the amount
                // is written only to the card that carries that number.
                int rst = mwMifareRead(_handle, 8, resultTemp);

                if (rst < 0)
                    throw new ApplicationException("读卡号失败#" + GetErrorMsg(rst));
                
                string oldVipNo = GetString(resultTemp);
                if (!vipNo.Equals(oldVipNo, StringComparison.CurrentCultureIgnoreCase))
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额");

               // The amount is scaled to ten-thousandths and truncated by the int cast, so
               // 12.34567 becomes 123456. A scaled value beyond int range throws
               // OverflowException, which the general catch logs. The encrypted text must still
               // fit in 16 bytes.
               string strAmt = StringHelper.Encrypt(((int)(vipAmt * 10000)).ToString());
               if (Encoding.Default.GetByteCount(strAmt) > 16)
                 throw new ApplicationException("写入金额数据超长");
               byte[] blockData = GetBytes(strAmt);




                rst = mwMifareWrite(_handle, 9, blockData);

                if (rst < 0)
                    throw new ApplicationException("写入金额失败#" + GetErrorMsg(rst));

                cardResult = "0";
            }
            catch (ApplicationException ax)
            {
               
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            catch (Exception ex)
            {
                cardResult = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                
                Exit();
            }
            return cardResult;
        }

        /// <summary>
        /// 写卡密码
        /// </summary>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            string cardResult = string.Empty;
                     byte[] resultTemp = new byte[16];
            try
            {

                Init(0);

                int rst = mwMifareRead(_handle, 8, resultTemp);

                if (rst < 0)
                    throw new ApplicationException("读卡号失败#" + GetErrorMsg(rst));

                string oldVipNo = GetString(resultTemp);
                // Same card-number check as in WriteVipAmt, with the same message text.
                if (!vipNo.Equals(oldVipNo, StringComparison.CurrentCultureIgnoreCase))
                    throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额");

                // This length check sits inside the try, so unlike WriteVipNo an over-long
                // password comes back as a "失败#" result.
                if (Encoding.Default.GetByteCount(vipPwd) > 16)
                    throw new ApplicationException("写入密码数据超长");

                byte[] blockData = GetBytes(vipPwd);






                // The password is written to block 10 as plain encoded text, with no encryption.
                rst = mwMifareWrite(_handle, 10, blockData);

                if (rst < 0)
                    throw new ApplicationException("写入密码失败#" + GetErrorMsg(rst));


                cardResult = "0";
            }
            catch (ApplicationException ax)
            {
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            catch (Exception ex)
            {
                cardResult = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                Exit();
            }
            return cardResult;
        }

        /// <summary>
        /// 制卡
        /// </summary>
        public string MakCard(string isRinging)
        {
            string cardResult = string.Empty;
            byte[] rwPass = _mcContext.SParam.RwPass;
            try
            {
                
                // Init(1) authenticates with BaseRwPass. The card must therefore still carry the
                // base key, and this method then switches block 11 to RwPass.
                Init(1);

            // Block 11 is written as this 16-byte template with its first six bytes replaced by
            // the key; the remaining ten bytes are written unchanged.
            byte[] data = new byte[] { 0, 0, 0, 0, 0, 0, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            // RwPass needs at least six bytes. A shorter array throws IndexOutOfRangeException,
            // which the general catch logs.
            data[0] = rwPass[0];
            data[1] = rwPass[1];
            data[2] = rwPass[2];
            data[3] = rwPass[3];
            data[4] = rwPass[4];
            data[5] = rwPass[5];

                int rst =mwMifareWrite(_handle, 11, data);

                if (rst < 0)
                    throw new ApplicationException("制卡失败#" + GetErrorMsg(rst));
                else
                    cardResult = "0";

                if (isRinging == "1")
                    Ringing(3);
            }
            catch (ApplicationException ax)
            {
               
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            catch (Exception ex)
            {
                cardResult = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                Exit();
            }
            return cardResult;
        }

        /// <summary>
        /// 清空卡余额、卡号及密码
        /// </summary>
        public string BlankOut(string vipNo, string isRinging)
        {
            string cardResult = string.Empty;
            byte[] resultTemp = new byte[16];
            byte[] baseRwPass = _mcContext.SParam.BaseRwPass;
            try
            {

                 Init(0);

                 // The card number is verified before anything is written, so a mismatch leaves
                 // the card unchanged.
                 int rst = mwMifareRead(_handle, 8, resultTemp);

                 if (rst < 0)
                     throw new ApplicationException("读卡号失败#" + GetErrorMsg(rst));

                 string oldVipNo = GetString(resultTemp);
                 if (!vipNo.Equals(oldVipNo, StringComparison.CurrentCultureIgnoreCase))
                     throw new ApplicationException("要写的卡号与卡的卡号不一致，不能修改余额");

                 // Reverse of MakCard: Init(0) has authenticated with RwPass, and block 11 now
                 // gets BaseRwPass back in its first six bytes.
                 byte[] data = new byte[] { 0, 0, 0, 0, 0, 0, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                 data[0] = baseRwPass[0];
                 data[1] = baseRwPass[1];
                 data[2] = baseRwPass[2];
                 data[3] = baseRwPass[3];
                 data[4] = baseRwPass[4];
                 data[5] = baseRwPass[5];

                 // The block 8–10 writes that follow run in the session authenticated before this
                 // key change. If one of them fails, the key has already been reset while later
                 // blocks keep their data.
                 rst = mwMifareWrite(_handle, 11, data);
                 if (rst < 0)
                     throw new ApplicationException("还原出厂读写密码失败#" + GetErrorMsg(rst));

                 // The same zeroed buffer is reused for all three data blocks.
                 resultTemp = new byte[16];
                 rst = mwMifareWrite(_handle, 8, resultTemp);
                 if (rst < 0)
                     throw new ApplicationException("写卡号失败#" + GetErrorMsg(rst));

                 rst = mwMifareWrite(_handle, 9, resultTemp);
                 if (rst < 0)
                     throw new ApplicationException("写入金额失败#" + GetErrorMsg(rst));

                 rst = mwMifareWrite(_handle, 10, resultTemp);
                 if (rst < 0)
                     throw new ApplicationException("写入密码失败#" + GetErrorMsg(rst));

                if (isRinging == "1")
                    Ringing(3);

                cardResult = "0";
            }
            catch (ApplicationException ax)
            {
               
                if (isRinging == "1")
                    Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            catch (Exception ex)
            {
                cardResult = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                
                Exit();
            }
            return cardResult;
        }

        /// <summary>
        /// 更换读写密码
        /// </summary>
        public string SetIcrwPass(string isRinging)
        {
            // Reports success without opening the reader.
            return "0";
        }

        /// <summary>
        /// 读取密码键盘
        /// </summary>
        public string GetKeyboardInput(ref string input,int length)
        {
            string cardResult = string.Empty;
            // Only the reader is opened here, with no card and no authentication. For that reason
            // finally closes the device directly rather than calling Exit, which also halts a
            // card.
            _handle = IntPtr.Zero;
    
            try
            {
                 int rst = mwDevOpen("USB", string.Empty, out _handle);
                if (rst < 0)
                    throw new ApplicationException("打开读卡器失败#" + GetErrorMsg(rst));
            
                // The 20-byte buffer receives the keypad entry; length is passed as the expected
                // password length.
                byte[] result = new byte[20];
              
                // 20 is passed as ctime and 1 as cmd. A negative return code (a timeout or an
                // error) is a failure.
                rst = mwPassGetInputExt(_handle, 20,1,length, result);
                if (rst < 0)
                    throw new ApplicationException("读取密码键盘失败#" + GetErrorMsg(rst));

                // All 20 bytes are decoded and trailing NULs are stripped, so unused buffer space
                // does not reach input.
                input = Encoding.Default.GetString(result).TrimEnd(new char[] { '\0' });
                cardResult = "0";
              
            }
            catch (ApplicationException ax)
            {
                // The failure beep here does not depend on any isRinging flag.
                Ringing(6);

                cardResult = "失败#" + ax.Message;
            }
            catch (Exception ex)
            {
                cardResult = "失败#发生异常";
                LogWriter.WriteErrLog(ex);
            }
            finally
            {
                if (_handle != IntPtr.Zero)
                {
                    mwDevClose(_handle);
                    _handle = IntPtr.Zero;
                }              
            }
            return cardResult;


        }
    }
}
