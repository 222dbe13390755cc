/*
 * Holds a UTF-8 Base64 encoder, used to encode record ids in log messages, and a request type
 * carrying four string properties.
 */
using System;
using System.Web;
using System.Text;
using System.Security.Cryptography;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Data.Common;

namespace DORDENEX.Casemix360.DRGCommon
{
	public class CommonUtility
	{
		/// <summary>
		/// Base64-encodes the UTF-8 bytes, so "AB" gives "QUI=".
		/// </summary>
		public static string Base64Encode(string plainText)
		{
			var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
			return System.Convert.ToBase64String(plainTextBytes);
		}
	}
	public class GroupStringDataRequest
	{
		public string StamData { get; set; }
		public string DiagData { get; set; }
		public string ProcData { get; set; }
		public string ForlData { get; set; }
	}
}
