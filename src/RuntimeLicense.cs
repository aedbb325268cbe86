/*
 * A License that reports the key it was created with and holds a reference to its provider.
 */
using System;
using System.ComponentModel;

namespace Licensing
{
	internal class RuntimeLicense : License
	{
		private RuntimeLicenseProvider provider;

		private string key;

		internal RuntimeLicense(RuntimeLicenseProvider provider, string key)
		{
			this.provider = provider;
			this.key = key;
		}

		public override string LicenseKey
		{
			get { return key; }
		}

		/// <summary>
		/// This releases nothing, so calling it has no effect.
		/// </summary>
		public override void Dispose()
		{
		}
	}
}
