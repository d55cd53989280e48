/*
 * Drives a card reader through two functions exported by gbbb.dll, passing request data and
 * replies through a file named GBTAX. Each operation writes a request to that file, calls TaxComm
 * with a command name and, for reads, reads the reply back from the same file. Every card read or
 * write first calls Init, which sets the baud rate, finds the card and loads a six-byte key taken
 * from the shared McContext settings. These methods return "0" on success and otherwise text
 * starting with "失败#" followed by a message or error number. Balance, password and blank-out
 * writes first read the card number and stop if it differs from the one given.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

namespace MemoryCard
{
    class TBOX : RwBase, ICardRW
    {
        /// <summary>
        /// Sets the serial speed for the given port number. Init treats any non-zero return as
        /// failure and puts the number in its message.
        /// </summary>
        [DllImport("gbbb.dll", EntryPoint = "SetBaud")]
        public static extern short SetBaud(short iComNo, ushort pmBaud);
        /// <summary>
        /// Takes a command name as text, and every call here passes 0 for both numeric arguments.
        /// Request data and replies go through the GBTAX file, so that file is written just before
        /// each call and read just after it.
        /// </summary>
        [DllImport("gbbb.dll", EntryPoint = "TaxComm")]
        public static extern short TaxComm(string strCmd, short bDD, short zero);


        /// <summary>
        /// The shared settings object. SParam is read again on every Init, so changes to port, baud
        /// rate or keys apply to the next operation of an existing TBOX.
        /// </summary>
        private McContext _mcContext = McContext.GetMcContext();

        private string filePath = string.Empty;
        public TBOX()
        {
            // The exchange file path is fixed here: appDir when set, otherwise the executable's
            // startup folder. A later change to appDir does not move the file for this instance.
            string path = string.Empty;
            if (_mcContext.appDir.Length > 0)
            {
                path = _mcContext.appDir;
            }
            else
            {
                path = Application.StartupPath;
            }
            filePath = path + "\\GBTAX";
        }

        internal override uint Init(int pwdType)
        {
            // Each failure appends one message and throws at once, so the builder never holds more
            // than one message.
            StringBuilder strErr = new StringBuilder();
            short iret = -1;
            // A port result of -1 stops here, before any call into the DLL.
            short port = StringHelper.GetPortNum(_mcContext.SParam.RWPort);
            if (port == -1)
            {
                throw new ApplicationException("读写器端口参数未初始化");
            }
            iret = SetBaud(port, _mcContext.SParam.RWBaudRate);
            if (iret != 0)
            {
                strErr.Append("读卡器初始化失败！编号：");
                strErr.Append(iret);

                throw new ApplicationException(strErr.ToString());
            }

            // The card is looked for after the baud rate is set and before a key is loaded. With
            // no card present, every method that calls Init fails with this message.
            iret = TaxComm("RF_FIND_CARD", 0, 0);
            if (iret != 0)
            {
                strErr.Append("寻卡失败！编号：");
                strErr.Append(iret);

                throw new ApplicationException(strErr.ToString());
            }
            byte[] dt = null;
            // pwdType picks the key written for RF_LOAD_PWD: 0 gives RwPass, 1 gives BaseRwPass,
            // and any other value gives six 0xFF bytes. MakCard passes 1 and then sets RwPass on
            // the card, while BlankOut passes 0 and then sets BaseRwPass, so each opens the card
            // with the key the other writes.
            if (pwdType == 0)
            {
                dt = _mcContext.SParam.RwPass;

            }
            else if (pwdType == 1)
            {
                dt = _mcContext.SParam.BaseRwPass;
            }
            else
            {
                dt = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
            }

            // The key bytes are the whole content of the file for RF_LOAD_PWD. If the file cannot
            // be written, the call is skipped and the failure is reported as number -1.
            if (WriteFlie(filePath, dt))
            {
                iret = TaxComm("RF_LOAD_PWD", 0, 0);
            }
            else
            {
                iret = -1;
            }

            if (iret != 0)
            {
                strErr.Append("装载密码失败！编号：");
                strErr.Append(iret);

                throw new ApplicationException(strErr.ToString());
            }

            // Only ever returns 0. Every failure is an ApplicationException, which the public
            // methods turn into a "失败#" message.
            return 0;
        }

        /// <summary>
        /// 读卡号
        /// </summary>
        /// <param name="vipNo">卡号</param>     
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值, 0成功, 否则失败</returns>
        public string ReadVipNo(out string vipNo, string isRinging)
        {
            StringBuilder strErr = new StringBuilder();

            vipNo = string.Empty;

            try
            {
                // Init runs before the request is written because it overwrites the same GBTAX
                // file with the key; writing the request first would lose it.
                Init(0);
                int iret = -1;

                byte[] dt = null;
                // A read request is two bytes. The first is 2 in every request in this class, and
                // the second picks the field: 0 for the card number here, 1 for the balance and 2
                // for the password.
                byte[] rdFlag = new byte[2];
                rdFlag[0] = 2;
                if (WriteFlie(filePath, rdFlag))
                {
                    iret = TaxComm("RF_READ_CARD_EX", 0, 0);
                }

                // iret is still -1 when the request file could not be written, and that case is
                // reported as number -1.
                if (iret == 0)
                {
                    if (ReadFlie(filePath, out dt))
                    {
                        // The reply is read from the same GBTAX file. Zero bytes anywhere are
                        // removed and surrounding spaces trimmed, so "8001" followed by zero
                        // padding gives "8001".
                        vipNo = Encoding.ASCII.GetString(dt).Replace("\0", "").Trim();
                        strErr.Append("0");
                    }
                    else
                    {
                        strErr.Append("失败#读卡号失败！编号：-1");
                    }
                }
                else
                {
                    strErr.Append("失败#读卡号失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                // Messages from an ApplicationException, such as Init's, reach the caller after
                // "失败#". Other exceptions are logged and reported only as "失败#发生异常".
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }

            return strErr.ToString();
        }

        /// <summary>
        /// 读充值余额
        /// </summary>
        /// <param name="vipAmt">充值余额</param>     
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值, 0成功, 否则失败</returns>
        public string ReadVipAmt(out string vipAmt, string isRinging)
        {
            StringBuilder strErr = new StringBuilder();

            vipAmt = string.Empty;

            try
            {
                Init(0);
                int iret = -1;
                byte[] dt = null;
                byte[] rdFlag = new byte[2];
                rdFlag[0] = 2;
                rdFlag[1] = 1;
                if (WriteFlie(filePath, rdFlag))
                {
                    iret = TaxComm("RF_READ_CARD_EX", 0, 0);
                }

                if (iret == 0)
                {
                    if (ReadFlie(filePath, out dt))
                    {
                        // The balance is stored encrypted, as an integer count of 1/10000 units.
                        // For example, 1234500 becomes 123.45. A blank block reads as 0; text that
                        // does not decrypt to a number is an error.
                        string s = Encoding.ASCII.GetString(dt).TrimEnd(new char[] { '\0' });
                        s = StringHelper.Decrypt(s);
                        int amt = 0;
                        if (!int.TryParse(s, out amt) && s.Length > 0)
                        {
                            throw new ApplicationException("卡内金额格式错误！");
                        }
                        // The division is done in decimal, so no fraction is lost: 50000 gives 5
                        // and 1234567 gives 123.4567.
                        vipAmt = ((decimal)amt / 10000).ToString();

                        strErr.Append("0");
                    }
                    else
                    {
                        strErr.Append("失败#读卡金额失败！编号：-1");
                    }
                }
                else
                {
                    strErr.Append("失败#读卡金额失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }

            return strErr.ToString();
        }

        /// <summary>
        /// 读卡密码
        /// </summary>
        /// <param name="vipPwd">卡密码</param>     
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值, 0成功, 否则失败</returns>
        public string ReadVipPwd(out string vipPwd, string isRinging)
        {
            StringBuilder strErr = new StringBuilder();

            vipPwd = string.Empty;

            try
            {
                Init(0);
                int iret = -1;
                byte[] dt = null;
                byte[] rdFlag = new byte[2];
                rdFlag[0] = 2;
                rdFlag[1] = 2;
                if (WriteFlie(filePath, rdFlag))
                {
                    iret = TaxComm("RF_READ_CARD_EX", 0, 0);
                }

                if (iret == 0)
                {
                    if (ReadFlie(filePath, out dt))
                    {
                        // The password is returned as stored, with no decryption, unlike the
                        // balance.
                        vipPwd = Encoding.ASCII.GetString(dt).Replace("\0", "").Trim();
                        strErr.Append("0");
                    }
                    else
                    {
                        strErr.Append("失败#读卡密码失败！编号：-1");
                    }
                }
                else
                {
                    strErr.Append("失败#读卡密码失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }

            return strErr.ToString();
        }

        /// <summary>
        /// 写卡号
        /// </summary>
        /// <param name="vipNo">卡号</param>     
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值,  0成功, 否则失败</returns>
        public string WriteVipNo(string vipNo, string isRinging)
        {
            StringBuilder strErr = new StringBuilder();
            try
            {
                int iret = -1;

                // The number is trimmed and cut to 16 characters, the size of the data part after
                // the two-byte header. A shorter number leaves the rest zero, so "ABC" fills bytes
                // 2 to 4 and leaves 5 to 17 zero. Encoding.ASCII turns any non-ASCII character
                // into '?'.
                vipNo = vipNo.Trim();
                if (vipNo.Length > 16)
                {
                    vipNo = vipNo.Substring(0, 16);
                }

                byte[] textBytes = Encoding.ASCII.GetBytes(vipNo);
                byte[] dt = new byte[18];
                dt[0] = 2;
                dt[1] = 0;
                Array.Copy(textBytes, 0, dt, 2, textBytes.Length);

                // Init comes after the request is built but before it is written, since Init
                // rewrites the GBTAX file with the key. Unlike the balance and password writes,
                // the card number is written without reading the current one first.
                Init(0);
                if (WriteFlie(filePath, dt))
                {
                    iret = TaxComm("RF_WRITE_CARD_EX", 0, 0);
                }

                if (iret == 0)
                {
                    strErr.Append("0");
                }
                else
                {
                    strErr.Append("失败#写卡号失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }
            return strErr.ToString();
        }

        /// <summary>
        /// 写充值余额
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <param name="vipAmt">充值余额</param>     
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值,  0成功, 否则失败</returns>
        public string WriteVipAmt(string vipNo, decimal vipAmt, string isRinging)
        {
            StringBuilder strErr = new StringBuilder();
            try
            {
                string oldVipNo = string.Empty;
                // ReadVipNo runs its own Init and read. Any failure message from it is returned
                // unchanged, and nothing is written.
                string readVipNoRet = ReadVipNo(out oldVipNo, "0");
                if (readVipNoRet != "0")
                {
                    strErr.Append(readVipNoRet);
                    return strErr.ToString();
                }
                // Only the given number is trimmed before a case-insensitive comparison, so "ab12
                // " matches a card holding "AB12"; ReadVipNo has already trimmed the card's
                // number.
                if (!oldVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    strErr.Append("失败#要写的卡号与卡的卡号不一致，不能修改余额!");
                    return strErr.ToString();
                }
                // The int cast drops any digits past the fourth decimal place. For example,
                // 12.34567 gives 123456.7, stored as 123456, which ReadVipAmt later shows as
                // 12.3456.
                int intVipAmt = (int)(vipAmt * 10000);
                string s = StringHelper.Encrypt(intVipAmt.ToString());
                // Encrypted text longer than 16 bytes is cut to 16. Shorter text leaves the
                // remaining bytes zero, and ReadVipAmt strips those zeros before decrypting.
                byte[] textBytes = Encoding.Default.GetBytes(s);
                byte[] dt = new byte[18];

                dt[0] = 2;
                dt[1] = 1;
                int len = 16;
                if (textBytes.Length < len)
                {
                    len = textBytes.Length;
                }
                Array.Copy(textBytes, 0, dt, 2, len);

                int iret = -1;
                // Init is called again after ReadVipNo, just before the write, because the request
                // must be written after Init has used the file for the key.
                Init(0);
                if (WriteFlie(filePath, dt))
                {
                    iret = TaxComm("RF_WRITE_CARD_EX", 0, 0);
                }

                if (iret == 0)
                {
                    strErr.Append("0");
                }
                else
                {
                    strErr.Append("失败#写金额失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }
            return strErr.ToString();
        }

        /// <summary>
        /// 写卡密码
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <param name="vipPwd">卡密码</param>        
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值, 0成功, 否则失败</returns>
        public string WriteVipPwd(string vipNo, string vipPwd, string isRinging)
        {
            StringBuilder strErr = new StringBuilder();
            try
            {
                string oldVipNo = string.Empty;
                string readVipNoRet = ReadVipNo(out oldVipNo, "0");
                if (readVipNoRet != "0")
                {
                    strErr.Append(readVipNoRet);
                    return strErr.ToString();
                }
                if (!oldVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    strErr.Append("失败#要写的卡号与卡的卡号不一致，不能修改密码!");
                    return strErr.ToString();
                }
                // The password is stored as plain text encoded with Encoding.Default, at most 16
                // bytes, and ReadVipPwd returns it as it finds it.
                byte[] textBytes = Encoding.Default.GetBytes(vipPwd.Trim());
                int len = 16;
                if (textBytes.Length < 16)
                {
                    len = textBytes.Length;
                }
                byte[] dt = new byte[18];
                dt[0] = 2;
                dt[1] = 2;
                Array.Copy(textBytes, 0, dt, 2, len);

                int iret = -1;
                Init(0);
                if (WriteFlie(filePath, dt))
                {
                    iret = TaxComm("RF_WRITE_CARD_EX", 0, 0);
                }

                if (iret == 0)
                {
                    strErr.Append("0");
                }
                else
                {
                    strErr.Append("失败#写卡密码失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }
            return strErr.ToString();
        }

        /// <summary>
        /// 修改卡片读写密码
        /// </summary>
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值</returns>
        public string MakCard(string isRinging)
        {
            StringBuilder strErr = new StringBuilder();
            try
            {
                // The request is 2 followed by the RwPass bytes. It fits the seven-byte array only
                // while RwPass has at most six bytes, as every RwPass built in McContext does.
                byte[] rwPass = _mcContext.SParam.RwPass;
                byte[] dt = new byte[7];
                dt[0] = 2;
                Array.Copy(rwPass, 0, dt, 1, rwPass.Length);

                int iret = -1;
                // The card is opened with BaseRwPass and its key is then changed to RwPass, so
                // this works only on a card that still accepts BaseRwPass. Unlike BlankOut, it
                // does not check the card number.
                Init(1);
                if (WriteFlie(filePath, dt))
                {
                    iret = TaxComm("RF_MODIFY_PWD_EX", 0, 0);
                }

                if (iret == 0)
                {
                    strErr.Append("0");
                }
                else
                {
                    strErr.Append("失败#更改读写密码失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }
            return strErr.ToString();
        }

        /// <summary>
        /// 写空白卡(把读写密码重置成出厂密码)
        /// </summary>
        /// <param name="vipNo">卡号</param>
        /// <param name="isRinging">是否响铃, 1响铃, 0不响铃</param>
        /// <returns>返回值,  0成功, 否则失败</returns>
        public string BlankOut(string vipNo, string isRinging)
        {
            StringBuilder strErr = new StringBuilder();
            try
            {
                string oldVipNo = string.Empty;
                string readVipNoRet = ReadVipNo(out oldVipNo, "0");
                if (readVipNoRet != "0")
                {
                    strErr.Append(readVipNoRet);
                    return strErr.ToString();
                }
                if (!oldVipNo.Equals(vipNo.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    strErr.Append("失败#写的卡号与卡的卡号不一致，不能修改!");
                    return strErr.ToString();
                }
                // Once the card number matches, Init(0) opens the card with RwPass and its key is
                // set back to BaseRwPass, reversing MakCard.
                byte[] baseRwPass = _mcContext.SParam.BaseRwPass;
                byte[] dt = new byte[7];
                dt[0] = 2;
                Array.Copy(baseRwPass, 0, dt, 1, baseRwPass.Length);

                int iret = -1;
                Init(0);
                if (WriteFlie(filePath, dt))
                {
                    iret = TaxComm("RF_MODIFY_PWD_EX", 0, 0);
                }

                if (iret == 0)
                {
                    strErr.Append("0");
                }
                else
                {
                    strErr.Append("失败#还原出厂读写密码失败！编号：");
                    strErr.Append(iret);
                }
            }
            catch (ApplicationException ex)
            {
                strErr.Append("失败#");
                strErr.Append(ex.Message);
            }
            catch (Exception ex)
            {
                strErr.Append("失败#发生异常");
                LogWriter.WriteErrLog(ex);
            }
            return strErr.ToString();
        }

        /// <summary>
        /// 响铃提示
        /// </summary>
        /// <param name="time"></param>
        internal override void Ringing(int time)
        {
        }
        #region 预结算用
        /// <summary>
        /// Reports success without touching the reader.
        /// </summary>
        public string SetIcrwPass(string isRinging)
        {
            return "0";
        }
        #endregion

        #region 中心结算用
        /// <summary>
        /// Returns an empty string and leaves input unchanged.
        /// </summary>
        public string GetKeyboardInput(ref string input, int length)
        {
            return string.Empty;
        }
        #endregion


        /// <summary>
        /// 写入文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="data"></param>
        private static bool WriteFlie(string filePath, byte[] data)
        {
            FileStream fileStream = null;
            BinaryWriter wr = null;
            bool ret = false;
            try
            {
                //防文件锁定?
                for (int i = 0; i < 3; i++)
                {
                    // File.Create truncates any earlier content, so a short request never carries
                    // bytes left over from a longer reply. Up to three attempts are made, 100 ms
                    // apart, while the stream is not writable.
                    fileStream = File.Create(filePath);
                    if (fileStream.CanWrite)
                    {
                        break;
                    }
                    else
                    {
                        fileStream.Close();
                        //延时0.1秒
                        System.Threading.Thread.Sleep(100);
                    }
                }

                // Both the writer and the stream are flushed, and the finally block closes them
                // before the method returns. The file is therefore complete and released before
                // TaxComm runs.
                wr = new BinaryWriter(fileStream);
                wr.Write(data, 0, data.Length);
                wr.Flush();
                fileStream.Flush();
                ret = true;
            }
            catch (Exception)
            {
                // Any exception, including one from a null data array, gives false; callers then
                // skip TaxComm and report number -1.
                ret = false;
            }
            finally
            {
                if (wr != null)
                {
                    wr.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// 读取字节数据
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="data"></param>
        private static bool ReadFlie(string filePath, out byte[] data)
        {
            bool ret = false;
            data = null;
            FileStream fileStream = null;
            BinaryReader r = null;
            MemoryStream stream = null;
            try
            {
                // A missing file gives false with data left null, which callers report as number
                // -1.
                if (!File.Exists(filePath))
                {
                    return ret;
                }
                //防文件锁定?
                for (int i = 0; i < 3; i++)
                {
                    fileStream = File.OpenRead(filePath);
                    if (fileStream.CanRead)
                    {
                        break;
                    }
                    else
                    {
                        fileStream.Close();
                        //延时0.1秒
                        System.Threading.Thread.Sleep(100);
                    }
                }
                r = new BinaryReader(fileStream);
                stream = new MemoryStream();
                byte[] buffer = new byte[1024];
                int i2 = 0;
                // Reads 1024-byte chunks until Read returns 0, so the whole file comes back
                // whatever its length. An empty file gives an empty array and true.
                do
                {
                    i2 = r.Read(buffer, 0, buffer.Length);
                    if (i2 > 0)
                    {
                        stream.Write(buffer, 0, i2);
                    }
                }
                while (i2 > 0);
                data = stream.ToArray();
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (r != null)
                {
                    r.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return ret;
        }
    }
}
