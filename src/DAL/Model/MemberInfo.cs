/*
 * A plain data holder for one member account: login name and password, contact fields, numeric
 * form, VIP and status codes, creation and use dates, a machine and IP string, and the list of app
 * configurations that belong to the member.
 */
using System;
using System.Collections.Generic;

namespace 小程序客服助手.DAL.Model
{
    public class MemberInfo
    {
        public int MID {
			set;
			get;
		 }
		public string MName {
			set;
			get;
		 }
		public string MPWD {
			set;
			get;
		 }
        public string MQQ
        {
            set;
            get;
        }  
        public string MTel
        {
            set;
            get;
        }
		public int MFormType {
			set;
			get;
		 }
		public DateTime MCreateDate {
			set;
			get;
		 }
		public DateTime MUseDate {
			set;
			get;
		 }
		public int MVIPType {
			set;
			get;
		 }
        public int MStatus
        {
            set;
            get;
        }
		public string MACID {
			set;
			get;
		 }
        public string MIP
        {
            set;
            get;
        }
        /// <summary>
        /// Stays null until something assigns it; nothing here creates the list.
        /// </summary>
        public List<UserConfigInfo> userConfigInfo
        {
            set;
            get;
        }
    }
}
