/*
 * Serializable exception for crypto errors, built on CyvanixException with the usual constructor
 * set.
 */
using System;
using System.Runtime.Serialization;

namespace Cyvanix.Client.Win.Crypto
{
	[Serializable]
	public class CyvanixCryptoException : CyvanixException
	{
		#region CONSTRUCTORS

		public CyvanixCryptoException() : base() { }
		public CyvanixCryptoException(string message) : base(message) { }
		public CyvanixCryptoException(string message, Exception inner) : base(message, inner) { }
		/// <summary>
		/// Wraps another exception: takes its message, or an empty string if it is null, and keeps
		/// it as the inner exception.
		/// </summary>
		public CyvanixCryptoException(Exception source) :
			this((null != source) ? source.Message : string.Empty, source) { }
		/// <summary>
		/// Used when deserializing.
		/// </summary>
		protected CyvanixCryptoException(SerializationInfo info, StreamingContext context) :
			base(info, context) { }

		#endregion
	}
}
