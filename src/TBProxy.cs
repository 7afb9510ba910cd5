/*
 * Holds a proxy address, user name and password. The Password setter stores Common.EncryptPassword
 * of the given value, the getter returns Common.DecryptPassword of the stored text, and the
 * constructor sets all three to empty.
 */
using System;
using System.Security.Cryptography;

namespace Veltefen.Tracker
{
    [Serializable]
    public class TBProxy
    {
        private string password = "";
        public TBProxy()
        {
            Address = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
        }

        public string Address
        {
            get;
            set;
        }

        public string Username
        {
            get;
            set;
        }

        public string Password
        {
            get
            {
                return Common.DecryptPassword(password);
            }
            set
            {
                password = Common.EncryptPassword(value);
            }
        }
    }
}
