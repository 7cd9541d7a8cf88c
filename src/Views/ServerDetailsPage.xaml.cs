/*
 * A popup form that creates a server entry or edits an existing one, filling its pickers and
 * entries from a shared Server object and writing them back on OK or Connect. Picking a protocol
 * runs a handler that shows or hides fields, fills the encryption picker and puts a default port
 * in the port entry. Changing the encryption picker or the login type adjusts the port or the
 * enabled fields. When OK or Connect is pressed, the host text is parsed and may refill the form,
 * then required fields are checked, the form is saved, and the popup is closed; Connect then also
 * logs in.
 */
using System;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;
using FTPRushMaui.ViewModels;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views
{
	public partial class ServerDetailsPage : PopupPage
	{
		/// <summary>
		/// In Edit mode this is replaced by the caller's item, so Save writes the form into that
		/// same object; in Add mode it starts as a new Server that Save hands to the view model.
		/// </summary>
		private Server Server = new Server();
		ServersViewModel serversViewModel;
		enum Mode
		{
			Add,
			Edit
		}
		/// <summary>
		/// Set once in the constructor; Save reads it to decide whether the Server must be added to
		/// the view model.
		/// </summary>
		Mode m_mode; 
		public ServerDetailsPage(ServersViewModel viewModel, Server item)
		{
			InitializeComponent();

			// Background taps do not dismiss the popup, so it closes only through the buttons or
			// the back button.
			CloseWhenBackgroundIsClicked = false;

			serversViewModel = viewModel;
			if (item != null)
			{
				Server = item;
				m_mode = Mode.Edit;
				labelTitle.Text = Options.Lang[L.Edit] + " " + Options.Lang[L.Server];
			}
			else
			{
				m_mode = Mode.Add;
				labelTitle.Text = Options.Lang[L.Add] + " " + Options.Lang[L.Server];
			}

			foreach (string desc in ProtocolHelper.GetDescriptions())
			{
				pickerProtocol.Items.Add(desc);
			}
			// Setting SelectedItem here fires ProtocoPicker_SelectedIndexChanged, which sets field
			// visibility, fills pickerEncrypt and overwrites entryPort with a default port; the
			// stored port is written back below, after this handler has run.
			pickerProtocol.SelectedItem = ProtocolHelper.GetProtocolDescription(Server.Protocol);

			labelName.Text = Options.Lang[L.Name] + ":";
			labelProtocol.Text = Options.Lang[L.Protocol] + ":";
			labelHost.Text = Options.Lang[L.Host] + ":";
			labelPort.Text = Options.Lang[L.Port] + ":";
			labelEncrypt.Text = Options.Lang[L.Encrypting] + ":";
			labelLoginType.Text = Options.Lang[L.LoginType];
			pickLoginType.Items.Add(Options.Lang[L.Anonymous]);
			pickLoginType.Items.Add(Options.Lang[L.NormalLogin]);
			pickLoginType.Items.Add(Options.Lang[L.ASK]);
			// The index is a cast of the LoginType value, so the three items above must stay in
			// enum order; pickerLoginType_SelectedIndexChanged compares indexes the same way.
			pickLoginType.SelectedIndex	= (int)Server.LoginType;
			labelUser.Text = Options.Lang[L.Usernama] + ":";
			labelPass.Text = Options.Lang[L.Password] + ":";

			entryName.Text = Server.Name;
			entryHost.Text = Server.Host;
			entryPort.Text = Server.Port.ToString();
			entryUser.Text = Server.Username;
			entryPass.Text = Server.Password;

			ButtonConnect.Text = Options.Lang[L.Connect];
			ButtonOK.Text = Options.Lang[L.OK];
			ButtonCancel.Text = Options.Lang[L.Cancel];
		}

		private async void Save()
		{
			Server.Name = entryName.Text;
			Server.Protocol = ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem);
			Server.Host = this.entryHost.Text;
			// If the text does not parse (empty, letters, beyond Int32 range), Server.Port keeps
			// its previous value; for example "abc" leaves a stored 21 in place.
			if (Int32.TryParse(entryPort.Text, out int port))
			{
				Server.Port = port;
			}
			Server.Username = entryUser.Text;
			Server.Password = entryPass.Text;
			Server.LoginType = (LoginType)pickLoginType.SelectedIndex;
			// The encryption index is read only for FTP and HTTP(S); for other protocols the
			// stored FTPEnryptMode and UseHTTPS stay unchanged. For FTP the index is cast straight
			// to FTPEnryptMode.
			if (Server.Protocol == ServerProtocol.FTP)
			{
				Server.FTPEnryptMode = (FTPEnryptMode)pickerEncrypt.SelectedIndex;
			}
			else if (Server.Protocol == ServerProtocol.HTTP || Server.Protocol == ServerProtocol.HTTPS)
			{
				// Index 0 is the "HTTP" item and index 1 is "HTTPS".
				Server.UseHTTPS = this.pickerEncrypt.SelectedIndex != 0;	
			}
			Server.Trim();

			// Only Add mode inserts into the view model; in Edit mode the Server was changed in
			// place above.
			if (m_mode == Mode.Add)
				serversViewModel.AddItem(Server);

			await ((App)App.Current).SaveServerItems(serversViewModel);
		}

		async private void OnLoginButtonClicked(object sender, EventArgs e)
		{
			// Connect and OK share the parse, validation and save steps; Connect also logs in
			// after the popup closes.
			if (sender == ButtonConnect || sender == ButtonOK)
			{
				// Compares against the empty string only.
				if (entryName.Text == String.Empty)
				{
					Rush.ReportError(Options.Lang[L.InputName]);
					return;
				}

				// When the host text yields a protocol, its parts overwrite the form; empty parsed
				// user or password values leave the typed ones.
				var parsedServer = Rush.ParseServer(this.entryHost.Text);
				if (parsedServer.Protocol != ServerProtocol.NONE)
				{
					entryHost.Text = parsedServer.Host;
					pickerProtocol.SelectedItem = ProtocolHelper.GetProtocolDescription(parsedServer.Protocol);
					if (!string.IsNullOrEmpty(parsedServer.Username))
					{
						entryUser.Text = parsedServer.Username;
					}
					if (!string.IsNullOrEmpty(parsedServer.Password))
					{
						entryPass.Text = parsedServer.Password;
					}
					if (parsedServer.Protocol == ServerProtocol.HTTPS)
					{
						pickerEncrypt.SelectedIndex = parsedServer.UseHTTPS ? 1 : 0;
					}
					if (parsedServer.Protocol == ServerProtocol.FTP)
					{
						// Maps the parsed mode to a picker index: None gives 0, OnlyData gives 1,
						// and any other mode gives 2.
						if (parsedServer.FTPEnryptMode == FTPEnryptMode.None)
						{
							pickerEncrypt.SelectedIndex = 0;
						}
						else if (parsedServer.FTPEnryptMode == FTPEnryptMode.OnlyData)
						{
							pickerEncrypt.SelectedIndex = 1;
						} else
						{
							pickerEncrypt.SelectedIndex = 2;
						}
					}
					// Changing the protocol or the encryption runs its handler, which resets entryPort;
					// the parsed port is written after them so it takes precedence.
					if (parsedServer.Port != -1)
					{
						entryPort.Text = parsedServer.Port.ToString();
					}
				}

				// Read again because the parse step above may have changed the selected protocol.
				ServerProtocol protocol = ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem);
				// The port check only rejects empty text; non-numeric text passes here and Save
				// then keeps the old port.
				if (ProtocolHelper.HasHostPortUserPass(protocol))
				{
					if (entryHost.Text == String.Empty)
					{
						Rush.ReportError(Options.Lang[L.CheckHOST]);
						return;
					}
					else if (entryPort.Text == String.Empty)
					{
						Rush.ReportError(Options.Lang[L.InputName]);
						return;
					}
				}
				if (ProtocolHelper.OnlyHasUserPass(protocol))
				{
					if (entryUser.Text == String.Empty || entryPass.Text == String.Empty)
					{
						Rush.ReportError(Options.Lang[L.InputName]);
						return;
					}
				}
				// Save is not awaited, so its persistence step can still be running while the
				// popup is popped and the login starts.
				Save();
				await PopupNavigation.Instance.PopAsync();
				if (sender == ButtonConnect)
				{
					// Logs in with the same Server object that Save just filled.
					await App.LoginServer(Server);
				}
			}

			if (sender == ButtonCancel)
			{
				await PopupNavigation.Instance.PopAsync();
			}
		}

		protected override bool OnBackButtonPressed()
		{
			// The pop is started but not awaited; returning true stops the platform's own back
			// navigation, so the popup closes only once.
			PopupNavigation.Instance.PopAsync();
			// Return true if you don't want to go back.
			// Return false if you want to go back.
			return true;
		}

		/// <summary>
		/// Runs when the constructor selects the stored protocol, when the user picks one, and when
		/// the login handler applies a parsed protocol.
		/// </summary>
		private void ProtocoPicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			ServerProtocol protocol = ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem);

			if (ProtocolHelper.IsOAuthProtocol(protocol))
			{
				labelHost.IsVisible = false;
				entryHost.IsVisible = false;
				labelPort.IsVisible = false;
				entryPort.IsVisible = false;
				labelUser.IsVisible = false;
				entryUser.IsVisible = false;
				labelPass.IsVisible = false;
				entryPass.IsVisible = false;
				labelEncrypt.IsVisible = false;
				pickerEncrypt.IsVisible = false;
				labelLoginType.IsVisible = false;
				pickLoginType.IsVisible = false;
			}
			else
			{
				labelUser.IsVisible = true;
				entryUser.IsVisible = true;
				labelPass.IsVisible = true;
				entryPass.IsVisible = true;
				labelLoginType.IsVisible = true;
				pickLoginType.IsVisible = true;

				// VFolder hides the host, port and encryption fields and reuses the user and
				// password entries as key and value.
				if (protocol == ServerProtocol.VFolder)
				{
					labelHost.IsVisible = false;
					entryHost.IsVisible = false;
					labelPort.IsVisible = false;
					entryPort.IsVisible = false;
					labelEncrypt.IsVisible = false;
					pickerEncrypt.IsVisible = false;
					labelUser.Text = Options.Lang[L.Key] + ":";
					labelPass.Text = Options.Lang[L.Value] + ":";
				}
				else
				{
					labelHost.IsVisible = true;
					entryHost.IsVisible = true;
					labelPort.IsVisible = true;
					entryPort.IsVisible = true;
					labelUser.Text = Options.Lang[L.Usernama] + ":";
					labelPass.Text = Options.Lang[L.Password] + ":";

					if (protocol == ServerProtocol.FTP)
					{
						labelEncrypt.IsVisible = true;
						pickerEncrypt.IsVisible = true;
						pickerEncrypt.Items.Clear();
						pickerEncrypt.Items.Add(Options.Lang[L.None]);
						pickerEncrypt.Items.Add(Options.Lang[L.OnlyControl]);
						pickerEncrypt.Items.Add(Options.Lang[L.All]);
						// Seeded from the stored Server rather than the previous picker state, so
						// switching back to FTP restores the saved mode.
						pickerEncrypt.SelectedIndex = (int)Server.FTPEnryptMode;
						// A stored OnlyData mode gives port 990; any other mode gives 21.
						entryPort.Text = (Server.FTPEnryptMode == FTPEnryptMode.OnlyData) ? "990" : "21";
					}
					else if (protocol == ServerProtocol.SFTP)
					{
						this.labelEncrypt.IsVisible = false;
						this.pickerEncrypt.IsVisible = false;
						this.entryPort.Text = "22";
					}
					else if (protocol == ServerProtocol.HTTP || protocol == ServerProtocol.HTTPS)
					{
						this.labelEncrypt.IsVisible = true;
						this.pickerEncrypt.IsVisible = true;
						this.pickerEncrypt.Items.Clear();
						this.pickerEncrypt.Items.Add("HTTP");
						this.pickerEncrypt.Items.Add("HTTPS");
						this.pickerEncrypt.SelectedIndex = Server.UseHTTPS ? 1 : 0;
						// A stored UseHTTPS of true selects "HTTPS" and port 443; otherwise "HTTP"
						// and 80.
						this.entryPort.Text = Server.UseHTTPS ? "443" : "80";
					}
				}
			}
		}

		private void pickerEncrypt_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedIndex is -1 when no item is selected, for example right after the items are
			// cleared, so the port is left alone then.
			if (this.pickerEncrypt.SelectedIndex == -1)
			{
				return;
			}
			ServerProtocol protocol = ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem);
			if (protocol == ServerProtocol.FTP)
			{
				// For FTP, index 1 gives 990 and any other index gives 21; for HTTP(S), index 1
				// gives 443 and any other gives 80.
				this.entryPort.Text = this.pickerEncrypt.SelectedIndex == 1 ? "990" : "21";
			}
			else if (protocol == ServerProtocol.HTTP || protocol == ServerProtocol.HTTPS)
			{
				this.entryPort.Text = this.pickerEncrypt.SelectedIndex == 1 ? "443" : "80";
			}
		}


		private void pickerLoginType_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Anonymous disables user and password, Normal enables both, and any other index,
			// including ASK, enables only the user field.
			if (pickLoginType.SelectedIndex == (int)LoginType.Anonymous)
			{
				labelUser.IsEnabled = false;
				entryUser.IsEnabled = false;
				labelPass.IsEnabled = false;
				entryPass.IsEnabled = false;
			}
			else if (pickLoginType.SelectedIndex == (int)LoginType.Normal)
			{
				labelUser.IsEnabled = true;
				entryUser.IsEnabled = true;
				labelPass.IsEnabled = true;
				entryPass.IsEnabled = true;
			}
			else
			{
				labelUser.IsEnabled = true;
				entryUser.IsEnabled = true;
				labelPass.IsEnabled = false;
				entryPass.IsEnabled = false;
			}
		}
	}
}
