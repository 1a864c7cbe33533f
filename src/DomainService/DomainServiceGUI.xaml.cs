/*
 * Loads the stored service options into the form when the window is built, lets the user edit
 * them, and writes them back only on Save. A single changed flag decides whether Exit and closing
 * the window ask before leaving. Every text edit and checkbox tick sets the flag, and it is
 * cleared after loading and after saving. Each checkbox is stored as "1" when ticked, and
 * unticking removes its key. The help buttons show fixed messages, and the service buttons pass
 * straight through to Program's static install, uninstall, start and stop calls.
 */
using System;
using System.IO;
using System.Linq;

namespace DomainService
{
	/// <summary>
	/// Logica di interazione per DomainServiceGUI.xaml
	/// </summary>
	public partial class DomainServiceGUI : System.Windows.Window
	{
		/// <summary>
		/// True once any field has been edited since the last load or save. The Exit handler and
		/// the Closing handler read it.
		/// </summary>
		private bool changed = false;
		/// <summary>
		/// Fields are filled after InitializeComponent because the named controls exist only once
		/// it has run.
		/// </summary>
		public DomainServiceGUI()
		{
			this.InitializeComponent();
			// Each of these assignments raises TextChanged, so changed becomes true during loading
			// and has to be reset at the end.
			this.TextBoxClientGuid.Text = Telreria.LocalDataStore.GetStringValue("ClientGuid");
			this.TextBoxOU.Text = Telreria.LocalDataStore.GetStringValue("OU");
			this.TextBoxFriendlyName.Text = Telreria.LocalDataStore.GetStringValue("FriendlyName");
			this.TextBoxRMMName.Text = Telreria.LocalDataStore.GetStringValue("RmmName");
			this.TextBoxUserName.Text = Telreria.LocalDataStore.GetStringValue("UserName");
			this.TextBoxDisplayName.Text = Telreria.LocalDataStore.GetStringValue("DisplayName");
			this.TextBoxAccountDescription.Text = Telreria.LocalDataStore.GetStringValue("AccountDescription");
			this.TextBoxHourToRun.Text = Telreria.LocalDataStore.GetStringValue("HourToRun");
			this.TextBoxPasswordLength.Text = Telreria.LocalDataStore.GetStringValue("PasswordLength");
			this.TextBoxDomainGuid.Text = Telreria.LocalDataStore.GetStringValue("DomainGuid");
			this.TextBoxHost.Text = Telreria.LocalDataStore.GetStringValue("CentralHostAddress");

			// Any stored value other than exactly "1", including no stored value, leaves the box
			// unticked.
			string setting = Telreria.LocalDataStore.GetStringValue("HideUserNamesOnLogin");
			if (setting == "1")
			{
				this.CheckBoxHideOnLoginScreen.IsChecked = true;
			}
			else
			{
				this.CheckBoxHideOnLoginScreen.IsChecked = false;
			}

			setting = Telreria.LocalDataStore.GetStringValue("ForceShortNames");
			if (setting == "1")
			{
				this.CheckBoxForceShortNames.IsChecked = true;
			}
			else
			{
				this.CheckBoxForceShortNames.IsChecked = false;
			}


			// Undoes the flag raised by the TextChanged and Checked events that fire while the
			// controls are filled, so a freshly opened window counts as unmodified.
			this.changed = false;
		}

		/// <summary>
		/// Delegates entirely to Program; this window neither checks nor reports the outcome.
		/// </summary>
		private void ButtonInstall_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Program.InstallMe();
		}

		private void ButtonUninstall_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Program.UninstallMe();
		}

		private void ButtonStart_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Program.StartMe();
		}

		private void ButtonStop_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Program.StopMe();
		}

		private void ButtonSave_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Fields are saved as their raw text, so values such as HourToRun or PasswordLength
			// reach the store with no parsing or range check here.
			Telreria.LocalDataStore.SetStringValue("ClientGuid", this.TextBoxClientGuid.Text);
			Telreria.LocalDataStore.SetStringValue("OU", this.TextBoxOU.Text);
			Telreria.LocalDataStore.SetStringValue("FriendlyName", this.TextBoxFriendlyName.Text);
			Telreria.LocalDataStore.SetStringValue("RmmName", this.TextBoxRMMName.Text);
			Telreria.LocalDataStore.SetStringValue("UserName", this.TextBoxUserName.Text);
			Telreria.LocalDataStore.SetStringValue("DisplayName", this.TextBoxDisplayName.Text);
			Telreria.LocalDataStore.SetStringValue("AccountDescription", this.TextBoxAccountDescription.Text);
			Telreria.LocalDataStore.SetStringValue("HourToRun", this.TextBoxHourToRun.Text);
			Telreria.LocalDataStore.SetStringValue("PasswordLength", this.TextBoxPasswordLength.Text);
			Telreria.LocalDataStore.SetStringValue("DomainGuid", this.TextBoxDomainGuid.Text);
			Telreria.LocalDataStore.SetStringValue("CentralHostAddress", this.TextBoxHost.Text);
			// IsChecked is a nullable bool, and Value assumes the box is not indeterminate. These
			// two-state checkboxes do not reach that state from user clicks.
			if (this.CheckBoxForceShortNames.IsChecked.Value)
			{
				Telreria.LocalDataStore.SetStringValue("ForceShortNames", "1");
			}
			else
			{
				// Unticking removes the key rather than storing "0". The constructor reads a
				// missing key as unticked, so saving and loading agree.
				Telreria.LocalDataStore.RemoveStringValue("ForceShortNames");
			}
			if (this.CheckBoxHideOnLoginScreen.IsChecked.Value == true)
			{
				Telreria.LocalDataStore.SetStringValue("HideUserNamesOnLogin", "1");
			}
			else
			{
				Telreria.LocalDataStore.RemoveStringValue("HideUserNamesOnLogin");
			}
			// Cleared only after every write has been issued, so an exception from the store
			// leaves the form still marked as changed.
			this.changed = false;
		}

		private void ButtonExit_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// No is the default result, so pressing Enter at the prompt keeps the window open.
			if (this.changed == true)
			{
				if (System.Windows.MessageBox.Show("Unsaved changes, are you sure you want to exit?", "Unsaved Changes", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.No)
				{
					return;
				}
			}
			// Close raises Window_Closing, which checks the same flag.
			this.Close();
		}

		private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			this.changed = true;
		}

		private void CheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
		{
			this.changed = true;
		}

		/// <summary>
		/// Runs on every close, including the title-bar button. Setting e.Cancel keeps the window
		/// open when the user answers No.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (this.changed == true)
			{
				if (System.Windows.MessageBox.Show("Unsaved changes, are you sure you want to exit?", "Unsaved Changes", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.No)
				{
					e.Cancel = true;
				}
			}
		}

		private void ButtonHelpClientGuid_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify the ClientGuid to use when accessing the Management Console. This is the same GUID in the settings tab of the TechClient.", "Help ClientGuid");
		}

		private void ButtonHelpOU_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify the OU to create tech accounts in the form x.y.z… where x is the top level OU, and y is a child OU of X, and Z is a child OU of Y, etc… ", "Help OU");
		}

		private void ButtonHelpFriendlyName_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify a searchable string for use in the TechClient that is specific to this domain or machine", "Help FriendlyName ");
		}

		private void ButtonHelpRMMName_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify a searchable string for use in the TechClient that is specific to this domain or machine (This is NOT the name of the RMM used on this machine)", "Help RMMName ");
		}

		private void ButtonHelpUserName_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify the format used to make the UserName for managed tech accounts https://vendor-docs.example/username-feature-in-domainservice-piece-of-techidmanger", "Help UserName");
		}

		private void ButtonHelpDisplayName_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify the format used to set the Display Name in AD for managed tech accounts https://vendor-docs.example/username-feature-in-domainservice-piece-of-techidmanger", "Help DisplayName");
		}

		private void ButtonHelpAccountDescription_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify the format used to set the Account Description in AD for managed tech accounts https://vendor-docs.example/username-feature-in-domainservice-piece-of-techidmanger", "Help Account Description");
		}

		private void ButtonHelpHourToRun_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("24 hour based hour in which runtime changes passwords (default is 0 which is midnight local time for the machine)", "Help HourToRun");
		}

		private void ButtonHelpPasswordLength_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Override management console password length setting for just this domain (range is 8-128). This is usually only needed with SBS domains.", "Help PasswordLength");
		}

		private void ButtonHelpLocal_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Force the making of local accounts on this machine.", "Help Local");
		}

		private void ButtonHelpForceShortNames_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Force the use of user names with length no more than 20 character. This is usually only needed with SBS domains.", "Help ForceShortNames");
		}

		private void ButtonHelpDomainGuid_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specify the DomainGuid to use when accessing the Management Console (This is unique to each domain, normally this is setup automatically by the DomainService, only when migrating from one domain controller to a new domain controller will this need to be set)", "Help DomainGuid");
		}

		private void ButtonHelpCentralHost_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("Specificy the address of the CentralHost if using self-hosted TechIDManager (normally left blank).", "Help CentralHost");
		}

		private void ButtonHelpHideOnLoginScreen_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			System.Windows.MessageBox.Show("hide all created tech logins on the login screen and switch user screen (only applicable with \"local\" account management)", "Help HideOnLoginScreen");
		}

		private void ButtonCopyToProgramFiles_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// The folder name carries the version constant, so each version gets its own
				// folder. In a 32-bit process on 64-bit Windows, ProgramFiles resolves to the x86
				// Program Files folder.
				string destination = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "\\Telreria Software\\DomainService_" + Telreria.Consts.Version;
				// Copying happens only when the folder is new. If it already exists, for example
				// from an earlier or interrupted copy, nothing is copied and no message is shown.
				if (Directory.Exists(destination) == false)
				{
					Directory.CreateDirectory(destination);
					// Only the top-level files of the process's current working directory are
					// copied, not its subfolders. The working directory is not necessarily the
					// folder that holds the executable.
					string[] files = Directory.GetFiles(System.Environment.CurrentDirectory);
					foreach (string f in files)
					{
						// File.Copy without the overwrite flag throws if a target file already
						// exists, which cannot happen in a folder that was just created here.
						File.Copy(f, Path.Combine(destination, Path.GetFileName(f)));
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as missing rights to write under Program Files, ends the loop
				// and is shown with the full exception text. Files already copied stay in place.
				System.Windows.MessageBox.Show("Error during copy " + ex.ToString());
			}
		}
	}
}
