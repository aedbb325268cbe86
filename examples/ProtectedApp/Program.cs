/*
 * Runs a Windows Forms app whose main form requires a licence. Main installs a synchronization
 * context, initializes the licence provider, then runs the form. The form's constructor validates
 * the licence and shows the key, the stored status and a hardware ID. A LicenseException from any
 * of these steps is shown in a message box, and Main returns exit code 2.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using Licensing;

namespace ProtectedApp
{
	// The host's part: the start runs the provider once, and the form is a licensed class.
	[LicenseProvider(typeof(RuntimeLicenseProvider))]
	internal class MainForm : Form
	{
		internal MainForm()
		{
			// Validate throws LicenseException when no licence is granted, so construction stops
			// before any control is added.
			License license = LicenseManager.Validate(typeof(MainForm), this);
			Text = "ProtectedApp";
			Width = 640;
			Controls.Add(new Label
			{
				Dock = DockStyle.Fill,
				Text = "Licence key: " + license.LicenseKey
					+ "\nStatus: " + LicenseServices.LicenseService.GetInstance().GetStatus()
					+ "\nHardware ID: " + RuntimeLicenseProvider.BuildMachineCode(true, true, true, true, true, true, false)
			});
		}
	}

	internal static class Program
	{
		[STAThread]
		private static int Main()
		{
			try
			{
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
				// This runs before the form is created, so it happens before Validate.
				RuntimeLicenseProvider.EnsureInitialized();
				Application.Run(new MainForm());
				return 0;
			}
			catch (LicenseException exception)
			{
				MessageBox.Show(exception.Message);
				return 2;
			}
		}
	}
}
