/*
 * Lists the licence states a process can be in. Evaluation, the first member, is the default
 * value.
 */
using System;

namespace Licensing
{
	internal static class ConnectionStatus
	{
		internal enum LicenseStatus
		{
			Evaluation,
			Licensed,
			EvaluationExpired,
			Deactivated,
			ServerValidationFailed
		}
	}
}
