/*
 * Holds the reader, card and store settings as properties whose setters normalise their input.
 * Most string setters trim and turn null into an empty string, while RWType and RWPort fall back
 * to "NONE" when given null or blank text. The two six-byte reader keys are copied on every get
 * and set, so callers never share the stored arrays, and setting null or a wrong-length array is
 * ignored. The reader's Init reads RWPort, RWBaudRate, RwPass and BaseRwPass by these names.
 */
using System;

namespace MemoryCard
{
    /// <summary>
    /// 系统参数
    /// </summary>
    internal class SettingParam
    {
        /// <summary>
        /// 系统版本
        /// </summary>
        internal ProductVersion ProductVer
        {
            get { return _productVer; }
            set
            {
                _productVer = value;
            }
        }
        /// <summary>
        /// Default used until a value is assigned. The setter stores any value without checks.
        /// </summary>
        private ProductVersion _productVer = ProductVersion.zm9_branch;

        /// <summary>
        /// 服务器连接字符串
        /// </summary>
        internal string ServerConnStr
        {
            get { return _serverConnStr; }
            set
            {
                // Null becomes empty and surrounding whitespace is removed, so "  abc " is stored
                // as "abc". The next five string properties follow the same rule.
                _serverConnStr = value == null ? string.Empty : value.Trim();
            }
        }
        private string _serverConnStr = string.Empty;

        /// <summary>
        /// 本地服务器连接字符串
        /// </summary>
        internal string LocalConnStr
        {
            get { return _localConnStr; }
            set
            {
                _localConnStr = value == null ? string.Empty : value.Trim();
            }
        }
        private string _localConnStr = string.Empty;

        /// <summary>
        /// 分店编号
        /// </summary>
        internal string BranchNo
        {
            get { return _branchNo; }
            set
            {
                _branchNo = value == null ? string.Empty : value.Trim();
            }
        }
        private string _branchNo = string.Empty;

        /// <summary>
        /// 机构号（主机构号）
        /// </summary>
        internal string StockNo
        {
            get { return _stockNo; }
            set
            {
                _stockNo = value == null ? string.Empty : value.Trim();
            }
        }
        private string _stockNo = string.Empty;

        /// <summary>
        /// 收银机号
        /// </summary>
        internal string PosId
        {
            get { return _posId; }
            set
            {
                _posId = value == null ? string.Empty : value.Trim();
            }
        }
        private string _posId = string.Empty;

        /// <summary>
        /// 操作员号
        /// </summary>
        internal string OperId
        {
            get { return _operId; }
            set
            {
                _operId = value == null ? string.Empty : value.Trim();
            }
        }
        private string _operId = string.Empty;

        /// <summary>
        /// 读写器类型
        /// </summary>
        internal string RWType
        {
            get
            {
                return _rwType;
            }
            set
            {
                // Null, empty or whitespace-only input stores "NONE" instead of an empty string.
                _rwType = (value == null || string.IsNullOrEmpty(value.Trim()))
                        ? "NONE" : value.Trim();
            }
        }
        private string _rwType = "NONE";

        /// <summary>
        /// 读写器端口
        /// </summary>
        internal string RWPort
        {
            get
            {
                return _rwPort;
            }
            set
            {
                // "NONE" is a value that GetPortNum rejects, so clearing this setting makes reader
                // initialisation fail with the parameter error.
                _rwPort = (value == null || string.IsNullOrEmpty(value.Trim()))
                        ? "NONE" : value.Trim();
            }
        }
        private string _rwPort = "NONE";

        /// <summary>
        /// 卡读写器的波特率
        /// </summary>
        internal ushort RWBaudRate
        {
            get
            {
                return _rwBaudRate;
            }
            set
            {
                // The value is a ushort and therefore ranges from 0 to 65535. Until set, it is
                // 9600.
                _rwBaudRate = value < 0 ? (ushort)9600 : value;
            }
        }
        private ushort _rwBaudRate = 9600;

        /// <summary>
        /// 卡类型
        /// </summary>
        internal string CardType
        {
            get { return _cardType; }
            set
            {
                // Whitespace-only input becomes empty; otherwise the trimmed value is stored.
                _cardType = value == null || string.IsNullOrEmpty(value.Trim()) ?
                        string.Empty :
                        value.Trim();
            }
        }
        private string _cardType = string.Empty;

        /// <summary>
        /// 初始卡读写密码
        /// </summary>
        internal byte[] BaseRwPass
        {
            get
            {
                // Returns a copy, so changing the returned array does not change the stored key.
                byte[] temp = new byte[_baseRwPass.Length];
                Array.Copy(_baseRwPass, temp, _baseRwPass.Length);
                return temp;
            }
            set
            {
                // Only an array of exactly the stored length (six bytes) is accepted, and it is
                // copied into a new array. Null or any other length is ignored and the previous
                // key stays.
                if (value != null && value.Length == _baseRwPass.Length)
                {
                    byte[] temp = new byte[_baseRwPass.Length];
                    Array.Copy(value, temp, temp.Length);
                    _baseRwPass = temp;
                }
            }
        }
        private byte[] _baseRwPass = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// 卡读写密码
        /// </summary>
        internal byte[] RwPass
        {
            get
            {
                byte[] temp = new byte[_rwPass.Length];
                Array.Copy(_rwPass, temp, _rwPass.Length);
                return temp;
            }
            set
            {
                // The same copy-and-length rule as BaseRwPass. Init(0) loads RwPass and Init(1)
                // loads BaseRwPass, and MakCard and BlankOut swap the card's trailer between these
                // two keys.
                if (value != null && value.Length == _rwPass.Length)
                {
                    byte[] temp = new byte[_rwPass.Length];
                    Array.Copy(value, temp, temp.Length);
                    _rwPass = temp;
                }
            }
        }
        private byte[] _rwPass = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// SLE4442 卡验证密码
        /// </summary>
        internal string SLE4442RwPass
        {
            get { return _SLE4442RwPass; }
            set 
            {
                // Null or empty input is ignored and leaves the previous value. Unlike the other
                // string properties, the value is not trimmed, so whitespace is kept.
                if (!string.IsNullOrEmpty(value))
                {
                    _SLE4442RwPass = value;
                }
            }
        }
        private string _SLE4442RwPass = string.Empty;
        /// <summary>
        /// 会员卡的卡类型字符
        /// </summary>
        internal string pos_vip_card_type
        {
            get { return _pos_vip_card_type; }
            set
            {
                // Same rule as CardType: null or blank becomes empty, anything else is trimmed.
                // The header, footer and M1 properties below follow it too.
                _pos_vip_card_type = value == null || string.IsNullOrEmpty(value.Trim()) ?
                        string.Empty :
                        value.Trim();
            }
        }
        private string _pos_vip_card_type = string.Empty;
        /// <summary>
        /// 储值卡的卡类型字符
        /// </summary>
        internal string pos_sav_card_type
        {
            get { return _pos_sav_card_type; }
            set
            {
                _pos_sav_card_type = value == null || string.IsNullOrEmpty(value.Trim()) ?
                        string.Empty :
                        value.Trim();
            }
        }
        private string _pos_sav_card_type = string.Empty;
        /// <summary>
        /// 会员卡TEXT文件头部
        /// </summary>
        internal string pos_vipcard_header
        {
            get { return _pos_vipcard_header; }
            set
            {
                _pos_vipcard_header = value == null || string.IsNullOrEmpty(value.Trim()) ?
                        string.Empty :
                        value.Trim();
            }
        }
        private string _pos_vipcard_header = string.Empty;
        /// <summary>
        /// 会员卡TEXT文件尾部
        /// </summary>
        internal string pos_vipcard_footer
        {
            get { return _pos_vipcard_footer; }
            set
            {
                _pos_vipcard_footer = value == null || string.IsNullOrEmpty(value.Trim()) ?
                        string.Empty :
                        value.Trim();
            }
        }
        private string _pos_vipcard_footer = string.Empty;
        /// <summary>
        /// M1
        /// </summary>
        internal string M1
        {
            get { return _M1; }
            set
            {
                _M1 = value == null || string.IsNullOrEmpty(value.Trim()) ?
                        string.Empty :
                        value.Trim();
            }
        }
        private string _M1 = string.Empty;
    }
}
