/*
 * Runs msiexec on the sqlenlight.msi package beside the running executable, choosing between a
 * plain install and a forced reinstall. Setup creates the Windows Installer COM object by late
 * binding, scans its installed product codes for one fixed code, and reads that product's version
 * only when the code is found. An installed version of 1.6 or later prompts the user to reinstall;
 * any other case runs a plain install.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;

namespace Galnelor.SqlEnlight.Setup
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Setup(args);

		}

		static void Setup(string[] szCommandLineParameters)
		{
			const string szProductCode="{2239c578-8927-4fdb-8d2e-2068a90769cc}";
			
			object oInstaller;
			object oResult;
				
			// Null means the ProgID is not registered.
			Type type=Type.GetTypeFromProgID("WindowsInstaller.Installer");

			if( type==null )
			{
				MessageBox.Show("Windows Installer is either not installed or could not be located." , "Setup");
				return;
			}

			try
			{
				oInstaller=Activator.CreateInstance(type);
			}
			catch(Exception e)
			{
				MessageBox.Show( 
					String.Format("Windows Installer is either not installed or could not be located.\r\nError Message:\r\n{0}",e.Message),"Setup"
				);
				return;
			}

			oResult=type.InvokeMember("Products",BindingFlags.GetProperty,null,oInstaller,null);

			System.Collections.IEnumerable products=(System.Collections.IEnumerable)oResult;
			bool found=false;

			// Each item of Products is an installed product code string.
			foreach(string pc in products)
			{
				// The final true ignores case, so an upper-case form of the same code also
				// matches.
				if(String.Compare(pc, szProductCode,true)==0)
				{
					found=true;
					break;
				}
			}

			// Installer raises an error when asked about a product it does not know.
			oResult=found ? type.InvokeMember( "ProductInfo",BindingFlags.GetProperty, null, oInstaller, new object[]{szProductCode,"VersionString"}) : null;
			Version sCurrentVersion=new Version(1,0,0,0),
					sOldVersion=new Version(1,6,0,0);

			if(oResult!=null)
				sCurrentVersion=new Version((string)oResult);

			string szCurrentLocation=Assembly.GetExecutingAssembly().Location;
			// Keeps the folder without a trailing backslash, e.g. C:\Setup\setup.exe gives
			// C:\Setup.
			szCurrentLocation=szCurrentLocation.Substring(0,szCurrentLocation.LastIndexOf('\\'));

			// A found version below 1.6, such as 1.5, takes the plain-install branch.
			if( found && sCurrentVersion >= sOldVersion)
				{
					DialogResult dialogResult=
						MessageBox.Show("Existing installation of the product found.\r\nDo you want to uninstall the current version and install the new one?", 
								"Setup", 
								MessageBoxButtons.YesNo, 
								MessageBoxIcon.Question);

					// Answering No runs nothing and Setup returns.
					if(dialogResult==DialogResult.OK || dialogResult==DialogResult.Yes)
					{
						string szMsiLongProperties=String.Format("/i \"{0}\\{1}\" REINSTALL=ALL REINSTALLMODE=vomus", szCurrentLocation, "sqlenlight.msi");
						ProcessStartInfo psi=new ProcessStartInfo("msiexec.exe",szMsiLongProperties);
						Process p=Process.Start(psi);
						// Setup returns only after msiexec exits.
						p.WaitForInputIdle();
						p.WaitForExit();
					}
				}
			else
			{
				// The package is taken from the setup program's own folder, whatever the working
				// directory.
				string szMsiLongProperties=String.Format("\"{0}\\{1}\"", szCurrentLocation, "sqlenlight.msi");
				ProcessStartInfo psi=new ProcessStartInfo("msiexec.exe",szMsiLongProperties);
				Process p=Process.Start(psi);
				p.WaitForInputIdle();
				p.WaitForExit();
			}
		}
	}
}
