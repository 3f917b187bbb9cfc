using System;
using System.Collections.Generic;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Name:      QUAVETECConnectUser 
    /// Purpose:   Class Created on behalf of QUAVETEC Cookie value
    /// </summary>
    [Serializable]
    public class QUAVETECConnectUser
    {
        /// <summary>
        /// returns and sets username
        /// </summary>
        public string UserNameQUAVETEC
        {
            // Filled by JsonConvert from the OHIDSSOAuthCookie JSON. FactoryMembership treats an
            // empty value here as the signal to find the user through the userid and emailaddress
            // claims.
            get;set;
        }

        /// <summary>
        /// returns and sets provier user key id
        /// </summary>
        public string ProviderUserKeyQUAVETEC
        { get;set;
        }

        /// <summary>
        /// it stores all lisf of clains email and oaksid.
        /// </summary>
        public IEnumerable<QUAVETECClaim> Claims { get; set; }
       
    }

    /// <summary>
    /// contains email and oaksId.
    /// </summary>
    [Serializable]
    public class QUAVETECClaim
    {
        /// <summary>
        /// This property is not used.
        /// </summary>
        public string Subject;

        /// <summary>
        /// This property is for email and oaksId.
        /// </summary>
        public string Type;

        /// <summary>
        /// This property contains values email and oaksId.
        /// </summary>
        public string Value;
        /// <summary>
        /// This property is for Server name.
        /// </summary>
        public string Issuer;
    }
}
