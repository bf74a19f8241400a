/*
 * Runs a WPF dialog where the user picks a SQL server or a local .mdf file, tests the connection,
 * and records the choice. Each handler writes to the shared
 * ServerDataHelper.ConnectionWindowSettingsInstance. Each then probes the server: the connection
 * test's result becomes IsReadOnly, and schema validation runs only when that is false. The
 * "previousServerStore" CollectionViewSource supplies the selected server, and successful handlers
 * move its current item to the new entry. Settings reach disk only when the window unloads, so
 * every change made here is saved at that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using jalnenex.master.Classes;
using jalnenex.master.Enums;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Win32;
using UserControl = System.Windows.Controls.UserControl;
using ConnectionType = jalnenex.master.Classes.ConnectionType;

namespace jalnenex.master.Controls
{
	/// <summary>
	///     Interaction logic for SQLConnectionControl.xaml
	/// </summary>
	public partial class SQLConnectionControl : Window
	{
		/// <summary>
		/// Loaded fills the fields from the previously selected server; Unloaded saves the
		/// settings.
		/// </summary>
		public SQLConnectionControl()
		{
			InitializeComponent();

			Unloaded += Window_Unloaded;

			Loaded += OnWindowLoaded;
		}

		public static readonly DependencyProperty ConnectionTypesProperty = DependencyProperty.Register(nameof(ConnectionTypes), typeof(List<ConnectionType>),
			typeof(SQLConnectionControl), new PropertyMetadata(null));

		public List<ConnectionType> ConnectionTypes
		{
			get => (List<ConnectionType>)GetValue(ConnectionTypesProperty);
			set => SetValue(ConnectionTypesProperty, value);
		}

		/// <summary>
		/// Mirrors the settings path; the browse and new-database handlers set it last, so bindings
		/// show either the new path or the restored old one.
		/// </summary>
		public static readonly DependencyProperty LocalDbFilePathProperty = DependencyProperty.Register(nameof(LocalDbFilePath), typeof(string),
			typeof(SQLConnectionControl), new PropertyMetadata(null));

		public string LocalDbFilePath
		{
			get => (string)GetValue(LocalDbFilePathProperty);
			set => SetValue(LocalDbFilePathProperty, value);
		}

		/// <summary>
		/// Set to true before slow work and cleared afterwards, so bindings can reflect progress.
		/// </summary>
		public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool),
			typeof(SQLConnectionControl), new PropertyMetadata(false));

		/// <summary>
		/// Persists PreviousServers, LocalDbFilePath and LastServerName as the handlers left them.
		/// </summary>
		private void Window_Unloaded( object sender, RoutedEventArgs e )
		{
			SettingsHelper.SerializeJsonFile(ConnectionWindowSettings.SettingsKeyName, ServerDataHelper.ConnectionWindowSettingsInstance);
		}

		public bool IsBusy
		{
			get => (bool)GetValue(IsBusyProperty);
			set => SetValue(IsBusyProperty, value);
		}

		/// <summary>
		/// Holds the result of TestCurrentServerConnection; when true, ValidateServerDatabase is
		/// skipped.
		/// </summary>
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool),
			typeof(SQLConnectionControl), new PropertyMetadata(false));

		public bool IsReadOnly
		{
			get => (bool)GetValue(IsReadOnlyProperty);
			set => SetValue(IsReadOnlyProperty, value);
		}

		async void OnWindowLoaded( object sender, EventArgs e )
		{
			// The current item of this view is the server selected in the list, which may be null
			// when the list is empty.
			var view = (CollectionViewSource)FindResource("previousServerStore");

			var previousServer = view.View.CurrentItem as PreviousServer;

			if ( previousServer != null )
			{
				// PasswordBox.Password is not a dependency property, so it is copied in code
				// rather than bound.
				PasswordBox.Password = previousServer.Password;

				ServerName.Text = previousServer.ServerName;

				try
				{
					previousServer.DatabaseList = await ServerDataHelper.GetRemoteServerDatabaseNamesAsync(previousServer);

					// FirstOrDefault gives null when the server returns no databases.
					previousServer.DatabaseName = (previousServer.DatabaseList.FirstOrDefault());
				}
				catch ( Exception ex )
				{
					// The error is shown, not rethrown, because an async void handler has no
					// caller to observe it.
					ErrorImage.Visibility = Visibility.Visible;

					ErrorTextBox.Text = (ex.Message + "\n" + ex.InnerException?.Message);
				}
				finally
				{
					IsBusy = false;
				}
			}
		}

		private void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
		{
		}

		private async void ConnectClicked( object sender, RoutedEventArgs e )
		{
			// The window closes only after a successful connect; on failure it stays open with the
			// error displayed.
			if ( !await InternalConnectAsync() )
			{
				e.Handled = true;
				return;
			}

			Close();
		}

		private void NewDatabaseClicked( object sender, RoutedEventArgs e )
		{
			// Creates the folder first so the dialog's InitialDirectory points at an existing
			// location.
			if ( !Directory.Exists(ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFileDirectoryName()) )
			{
				Directory.CreateDirectory(ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFileDirectoryName());
			}

			var dialog = new SaveFileDialog()
					{
						Filter = "Mdf database files (*.mdf)|*.mdf",
						Title = "Create New Database File...",
						DefaultExt = ".mdf",
						AddExtension = true,
						OverwritePrompt = true,
						InitialDirectory = ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFileDirectoryName(),
						FileName = "empty.mdf",
					};

			if ( dialog.ShowDialog() == true )
			{
				IsBusy = true;

				var oldPath = ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath;

				try
				{
					ErrorImage.Visibility = Visibility.Collapsed;
					ErrorTextBox.Text = string.Empty;

					var databaseComboView = (CollectionViewSource)FindResource("previousServerStore");


					var newMdfFilePath = dialog.FileName;

					// Overwrites the chosen file with the empty template; the dialog has already
					// asked before replacing an existing file.
					File.Copy(ConnectionWindowSettings.GetEmptyTemplateFilePath(), newMdfFilePath, true);

					var fileNameBase = Path.GetFileNameWithoutExtension(newMdfFilePath);
					// For example, C:\Data\sales.mdf gives C:\Data\sales_log.ldf; any log with
					// that name is removed so the copied template is not paired with another
					// file's log.
					var ldfFilePath = Path.Combine(Path.GetDirectoryName(newMdfFilePath) ?? string.Empty, fileNameBase + "_log.ldf");

					if ( File.Exists(ldfFilePath) )
					{
						File.Delete(ldfFilePath);
					}

					// The path is stored before reading GetLocalServer, so the local server entry
					// reflects the new file.
					ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath = newMdfFilePath;

					var newLocalServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetLocalServer;

					ServerDataHelper.ValidateLocalServerDatabase(false, newLocalServer, true);

					IsReadOnly = ServerDataHelper.TestCurrentServerConnection(newLocalServer);

					if ( !IsReadOnly )
						ServerDataHelper.ValidateServerDatabase(newLocalServer);

					// Selects the new local entry in the combo.
					databaseComboView.View.MoveCurrentTo(newLocalServer);

					ServerDataHelper.ConnectionWindowSettingsInstance.LastServerName = newLocalServer.ServerName;
				}
				catch ( Exception ex )
				{
					// Restores the prior path so the settings keep pointing at the file that
					// worked before.
					ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath = oldPath;

					ErrorImage.Visibility = Visibility.Visible;

					ErrorTextBox.Text = (ex.Message + "\n" + ex.InnerException?.Message);
					System.Windows.MessageBox.Show("This Database is not compatible with this Application Version! \n\n" + ex.Message + "\n\nPlease select another database file.", "Configuration Error", MessageBoxButton.OK,
							MessageBoxImage.Warning);
				}
				finally
				{
					LocalDbFilePath = ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath;

					IsBusy = false;
				}
			}
		}

		private void CloseClicked( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void BrowseClicked( object sender, RoutedEventArgs e )
		{
			// Same sequence as creating a database, but for an existing file chosen by the user.
			ErrorImage.Visibility = Visibility.Collapsed;
			ErrorTextBox.Text = string.Empty;

			var databaseComboView = (CollectionViewSource)FindResource("previousServerStore");

			var oldPath = ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath;

			var dialog = new OpenFileDialog
					{
						ValidateNames = false,
						InitialDirectory = Path.GetDirectoryName(oldPath) ?? string.Empty,
						Filter = "Mdf database files (*.mdf)|*.mdf",
						Title = "Select Database File",
					};

			if ( dialog.ShowDialog() == true )
			{
				IsBusy = true;

				// The settings path changes before validation; the catch below puts the old one
				// back if any step fails.
				ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath = dialog.FileName;

				var newLocalServer = ServerDataHelper.ConnectionWindowSettingsInstance.GetLocalServer;

				try
				{
					ServerDataHelper.ValidateLocalServerDatabase(false, newLocalServer, true);

					IsReadOnly = ServerDataHelper.TestCurrentServerConnection(newLocalServer);

					if ( !IsReadOnly )
						ServerDataHelper.ValidateServerDatabase(newLocalServer);


					databaseComboView.View.MoveCurrentTo(newLocalServer);


					ServerDataHelper.ConnectionWindowSettingsInstance.LastServerName = newLocalServer.ServerName;
				}
				catch ( Exception ex )
				{
					ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath = oldPath;

					ErrorImage.Visibility = Visibility.Visible;

					ErrorTextBox.Text = (ex.Message + "\n" + ex.InnerException?.Message);
					System.Windows.MessageBox.Show("This Database is not compatible with this Application Version! "+ ex.Message, "Configuration Error",
							MessageBoxButton.OK, MessageBoxImage.Warning);
				}

				// Runs after both success and a caught failure, syncing the bound path and
				// clearing the busy flag.
				LocalDbFilePath = ServerDataHelper.ConnectionWindowSettingsInstance.LocalDbFilePath;

				IsBusy = false;
			}
		}

		/// <summary>
		/// The local server and the Cyveno server are fixed entries and cannot be removed from the
		/// recent list. Names are compared case-insensitively.
		/// </summary>
		private void RemoveAddressClicked( object sender, RoutedEventArgs e )
		{
			var previousServer = ((CollectionViewSource)FindResource("previousServerStore")).View.CurrentItem as PreviousServer;

			if ( previousServer != null )
			{
				if ( previousServer.ServerName.ToLower() != ConnectionWindowSettings.LocalServerName.ToLower() && previousServer.ServerName.ToLower() != ConnectionWindowSettings.CyvenoServerName.ToLower() )
				{
					// The removal is only written to disk when the window unloads.
					ServerDataHelper.ConnectionWindowSettingsInstance.PreviousServers.Remove(previousServer);
				}
				else
				{
					System.Windows.MessageBox.Show("You Cannot Delete This Database!", "Can't Delete", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
		}

		private async void DeleteDatabaseClicked( object sender, RoutedEventArgs e )
		{
			// With isNewSelection false, no database has to be selected in the combo.
			await InternalConnectAsync(false);
		}

		/// <summary>
		/// Requires a server name and an authentication type, and when isNewSelection is true also
		/// a selected, non-empty database. It then finds or creates the server entry, loads its
		/// database list, picks a database, tests the connection and validates the schema. A new
		/// entry is added to the list only after every step succeeds. Returns false on missing
		/// input or on any exception, with the message shown.
		/// </summary>
		private async Task<bool> InternalConnectAsync( bool isNewSelection = true )
		{
			ErrorImage.Visibility = Visibility.Collapsed;
			ErrorTextBox.Text = string.Empty;

			if ( string.IsNullOrEmpty(ServerName.Text) || AuthenticationTypeBox.SelectedIndex == -1 || ( isNewSelection && DatabaseBox.SelectedIndex == -1 ) || ( isNewSelection && string.IsNullOrEmpty(DatabaseBox.Text) ) )
			{
				ErrorImage.Visibility = Visibility.Visible;

				ErrorTextBox.Text = "Please complete the required information.";

				return false;
			}

			IsBusy = true;

			var databaseComboView = (CollectionViewSource)FindResource("previousServerStore");

			// For example, " MyServer " becomes "myserver" and matches a stored "MYSERVER".
			var serverNameLower = ServerName.Text.Trim().ToLower();

			var previousServer = ServerDataHelper.ConnectionWindowSettingsInstance.PreviousServers.FirstOrDefault(p => p.ServerName.ToLower() == serverNameLower);

			if ( previousServer == null )
			{
				// Only an unknown server gets a fresh entry built from the form; a known one keeps
				// its stored authentication type and user name, and only the password is
				// refreshed. SelectedValue must hold a boxed int for the cast to succeed.
				previousServer = new PreviousServer
						{
							ServerName = ServerName.Text.Trim(),
							AuthConnectionType = (ConnectionTypeEnum)(int)AuthenticationTypeBox.SelectedValue, UserName = UserNameBox.Text, Password = PasswordBox.Password,
						};
			}

			previousServer.Password = PasswordBox.Password;

			try
			{
				previousServer.DatabaseList = await ServerDataHelper.GetRemoteServerDatabaseNamesAsync(previousServer);

				previousServer.DatabaseName = previousServer.ChooseDatabase(DatabaseBox.SelectedItem as string);

				IsReadOnly = await ServerDataHelper.TestCurrentServerConnectionAsync(previousServer);
				if ( !IsReadOnly )
					await ServerDataHelper.ValidateServerDatabase(previousServer);

				// Checks the list again, so a server that was already stored is never added a
				// second time.
				if ( !ServerDataHelper.ConnectionWindowSettingsInstance.PreviousServers.Any(p => p.ServerName.ToLower() == serverNameLower) )
				{
					ServerDataHelper.ConnectionWindowSettingsInstance.PreviousServers.Add(previousServer);
					databaseComboView.View.MoveCurrentTo(previousServer);
				}

				ServerDataHelper.ConnectionWindowSettingsInstance.LastServerName = previousServer.ServerName;
			}
			catch ( Exception ex )
			{
				ErrorImage.Visibility = Visibility.Visible;

				ErrorTextBox.Text = (ex.Message + "\n" + ex.InnerException?.Message);

				return false;
			}
			finally
			{
				// Also runs when the catch returns false, so the busy flag never stays set after
				// an exception here.
				IsBusy = false;
			}

			return true;
		}
	}
}
