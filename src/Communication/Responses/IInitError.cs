/*
 * Lets a response store a caught exception as its own error.
 */
using System;

namespace Cyvanix.Client.Win.Communication.Responses
{
	public interface IInitError
	{
		void InitError(Exception e);
	}
}
