/*
 * Runs one session with an alarm panel over a TCP channel. Connect builds the channel, listeners,
 * message driver and panel, then runs discovery, optional key exchange and login; Disconnect stops
 * monitoring, logs out and releases everything. While connected, the same panel object serves
 * configuration reads, state polling, log download to a file, and adding, changing and deleting
 * users. Most object reads first fetch a bitset of valid items for one object kind, then query
 * names or details for each set bit. The atsPanel field is the shared state: IsConnected is just
 * whether it is set, and Connect, Disconnect and GetStates serialise on atsPanelLock.
 */
using Ace;
using Ace.Communication;
using Ace.Messages;
using LANBENEX.Managed.Ats;
using LANBENEX.Managed.Ats.Panels;
using LANBENEX.Managed.Ats.Request;
using LANBENEX.Managed.Ats.Response;
using LANBENEX.Managed.Ats.Server;
using LANBENEX.Managed.Common.Ats.AlarmCenter.Command;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using static LANBENEX.Managed.Ats.LANBENEXPinvokeMethods;

namespace LANBENEX.Managed.Common.Ats
{
	/// <summary>
	/// Call Disconnect before calling Connect again. Connect overwrites the channel, listener,
	/// driver and panel fields without closing what they held, and only Disconnect closes the panel
	/// and disposes the channel.
	/// </summary>
	internal class AtsConnection :
		Connection
	{
		/// <summary>
		/// Chosen at construction and fixed for the instance. In DoLoginSteps it selects which
		/// configured pin is sent and which access flags are requested; a value outside the three
		/// handled cases ends login without sending a connect request.
		/// </summary>
		private readonly ConnectionType connectionType;
		/// <summary>
		/// Supplies the host and port for the channel, the timeout and retries for discovery and
		/// login, the password for the master key, and the installer and controller pins. Dispose
		/// sets it to null, so Connect must not be called after Dispose.
		/// </summary>
		private AtsConnectionOptions atsConnectionOptions;
		/// <summary>
		/// Sent as the login pin only when connectionType is User; installer and controller logins
		/// take their pins from atsConnectionOptions instead.
		/// </summary>
		private readonly string userPin;
		private ICommunicationChannel communicationChannel;
		private AtsConnectionStateListener connectionStateListener;
		private AtsEventListener eventListener;
		private IMessageDriver messageDriver;
		private IMessageFactory messageFactory;
		/// <summary>
		/// Both callbacks are passed into fresh listener objects on every Connect. Dispose nulls
		/// them first, so any Connect made after that hands null to the listeners.
		/// </summary>
		private OnConnectionStateChanged onConnectionStateChanged;
		private OnEventReceived onEventReceived;
		/// <summary>
		/// Non-null from the moment Connect creates the panel until Disconnect clears it, even when
		/// discovery or login then fails. Every request object in this class is built on it.
		/// </summary>
		private AtsPanel atsPanel;
		/// <summary>
		/// Written by OnStartMonitoringCompleted when the panel reports the outcome of the monitor
		/// request. StopMonitoring reads it to decide whether a stop request is needed at all.
		/// </summary>
		private bool monitoringStarted;
		/// <summary>
		/// True as soon as Connect has created the panel, before login has succeeded, so a failed
		/// login still leaves the connection counted as connected until Disconnect runs.
		/// </summary>
		internal bool IsConnected { get { return atsPanel != null; } }
		internal AtsPanel AtsPanel { get { return atsPanel; } }
		/// <summary>
		/// Copied into the login options each time DoLogin runs. Changing it afterwards affects
		/// only the next login, not the current session.
		/// </summary>
		public int HeartBeat = 5000;
		/// <summary>
		/// Set after a successful login from the panel's user info, or to 0 when that info is null.
		/// If GetUserInfo fails, the value from an earlier session is kept.
		/// </summary>
		public int UserId;
		#region Constructor
		/// <summary>
		/// Guards the panel lifecycle. Connect and Disconnect hold it for their whole run, and
		/// GetStates holds it while polling, so a disconnect cannot tear the panel down mid-poll.
		/// The other read and write methods do not take it.
		/// </summary>
		private readonly object atsPanelLock = new object();
		/// <summary>
		/// Only stores its arguments. No channel is opened and no driver is loaded until Connect.
		/// </summary>
		internal AtsConnection(ConnectionType connectionType, AtsConnectionOptions atsConnectionOptions, string userPin, OnConnectionStateChanged onConnectionStateChanged, OnEventReceived onEventReceived)
		{
			this.connectionType = connectionType;
			this.atsConnectionOptions = atsConnectionOptions;
			this.userPin = userPin;
			this.onConnectionStateChanged = onConnectionStateChanged;
			this.onEventReceived = onEventReceived;
		}
		/// <summary>
		/// Callbacks and options are cleared before Disconnect so that nothing is delivered to the
		/// owner while the session is torn down. base.Dispose runs last, after the panel and
		/// channel are released.
		/// </summary>
		public override void Dispose()
		{
			onEventReceived = null;
			onConnectionStateChanged = null;
			atsConnectionOptions = null;
			Disconnect();
			base.Dispose();
		}
		/// <summary>
		/// Returns null both when the file is absent and when loading throws; the exception is
		/// logged as a warning. A null result lets LoadMessageDriver fall through to its next
		/// candidate.
		/// </summary>
		private static IMessageDriver LoadMessageDriverFrom(string path)
		{
			if (!File.Exists(path))
			{
				return null;
			}
			Stream stream = null;
			try
			{
				stream = File.OpenRead(path);
				IMessageDriver messageDriver = MessageDriverLoader.LoadDriver(stream);
				// A null driver from a readable file is returned without a log line, and the
				// caller then tries the next location.
				if (messageDriver != null)
				{
					Main.DoInfo($"Using message driver from '{path}'.");
				}
				return messageDriver;
			}
			catch (Exception ex)
			{
				Main.DoWarn($"Cannot load message driver file from '{path}': {ex}");
				return null;
			}
			finally
			{
				// Runs whether LoadDriver succeeded, returned null or threw, so the file handle is
				// never left open.
				stream?.Dispose();
			}
		}
		/// <summary>
		/// Reads the driver from an embedded resource. The resource name must match the manifest
		/// name exactly, or there is no stream to load from.
		/// </summary>
		private static IMessageDriver LoadBuiltInDriver(bool x500)
		{
			var driverName = x500 ? "ats.x500.drv" : "ats.advanced.drv";
			Main.DoInfo("Using build-in message driver.");

			using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(driverName))
			{
				return MessageDriverLoader.LoadDriver(s);
			}
		}
		/// <summary>
		/// Search order: the file relative to the current directory, then next to the process's
		/// main module file, then the embedded resource. A file on disk therefore overrides the
		/// embedded driver.
		/// </summary>
		private static IMessageDriver LoadMessageDriver(bool x500)
		{
			var driverName = x500 ? "ats.x500.drv" : "ats.advanced.drv";

			// GetFullPath resolves the bare file name against the current working directory, so
			// starting the process from another folder changes which file is tried first. The
			// second candidate is resolved next to the executable.
			return LoadMessageDriverFrom(Path.GetFullPath(driverName))
				?? LoadMessageDriverFrom(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), driverName))
				?? LoadBuiltInDriver(x500);
		}
		/// <summary>
		/// Loads the driver lazily and caches it in messageDriver. It always asks LoadMessageDriver
		/// for the x500 variant, so the advanced driver is never chosen through this path.
		/// </summary>
		private IMessageDriver GetDriver
		{
			get
			{
				var driver = messageDriver;
				if (driver == null)
				{
					driver = LoadMessageDriver(true);
					// Two threads may both load a driver. The compare-exchange stores only the
					// first one, and the loser switches to the stored instance so every caller
					// shares the same driver.
					if (Interlocked.CompareExchange(ref messageDriver, driver, null) != null)
					{
						driver = messageDriver;
					}
				}
				return driver;
			}
		}

		#endregion
		/// <summary>
		/// The whole setup and login run under atsPanelLock, so a concurrent Disconnect waits until
		/// login has finished or failed. The returned result is the first failing step, or the
		/// login result.
		/// </summary>
		internal AtsResult Connect(int alarmCenterId, out Ats_device_Description discoveryResult)
		{
			lock (atsPanelLock)
			{
				communicationChannel = new TcpCommunicationChannel(atsConnectionOptions.Host, atsConnectionOptions.Port);
				connectionStateListener = new AtsConnectionStateListener(onConnectionStateChanged);
				eventListener = new AtsEventListener(alarmCenterId, onEventReceived);
				// Disconnect sets messageDriver to null, so each new connection reloads the driver
				// through GetDriver and picks up any driver file placed on disk since.
				messageDriver = GetDriver;
				messageFactory = messageDriver.CreateFactory();
				// The panel is created before any request is sent because discovery, encryption
				// and login all build their requests on it.
				atsPanel = AtsPanel.CreatePanel(messageFactory, communicationChannel, true, connectionStateListener, eventListener);
				return DoLoginSteps(userPin, out discoveryResult);
			}
		}
		/// <summary>
		/// Safe to call repeatedly: the second call finds no panel and returns at once. Dispose
		/// relies on this.
		/// </summary>
		internal void Disconnect()
		{
			lock (atsPanelLock)
			{
				if (!IsConnected)
				{
					return;
				}
				try
				{
					// A broken link can make the stop or the logout throw; the exception is
					// swallowed and the panel and channel are released all the same.
					StopMonitoring();
					DoLogoutSteps(atsPanel);
				}
				catch (Exception)
				{
				}
				// Teardown runs only after the stop and logout attempts, since both need a live
				// panel to send their requests.
				atsPanel?.Close();
				atsPanel = null;
				messageFactory = null;
				messageDriver = null;
				eventListener = null;
				connectionStateListener = null;
				(communicationChannel as IDisposable)?.Dispose();
				communicationChannel = null;
			}
		}
		/// <summary>
		/// Returns null, with the request's result in atsResult, when the panel rejects the
		/// description request. On success it tunes the message factory and records the serial
		/// number, so later messages match this panel.
		/// </summary>
		private Ats_device_Description RunDiscovery(int timeout, int retries, out AtsResult atsResult)
		{
			var ats_Device_getDescription = new Ats_device_getDescription(atsPanel, timeout, retries);
			Ats_device_Description discovery;
			atsResult = ats_Device_getDescription.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				discovery = new Ats_device_Description(responseMessage);
				// Adjusting the factory here means every message built after discovery, including
				// the encryption and login requests, uses this panel's parameters.
				atsPanel.AdjustFactory(discovery);
				atsPanel.SetSerialNumber(discovery.FWID_SerialNumber);
				return discovery;
			}

			return null;
		}
		/// <summary>
		/// Builds login options from the current options and HeartBeat, then sends the connect
		/// request. Only the result is returned; the response message is not read.
		/// </summary>
		private AtsResult DoLogin(string pin, AtsAccessLevel atsAccessLevel, AtsApplicationType atsApplicationType)
		{
			var connectionOptions = atsConnectionOptions;
			var login = new AtsLoginOptions()
			{
				Timeout = connectionOptions.Timeout,
				Retries = connectionOptions.Retries,
				HeartBeat = HeartBeat,
				Pin = pin
			};
			var ats_Device_getConnect = new Ats_device_getConnect(atsPanel, login, atsAccessLevel, atsApplicationType);
			return ats_Device_getConnect.Execute(out IMessage responseMessage);
		}
		/// <summary>
		/// Fixed order: discovery, then the key exchange when the panel asks for it, then login
		/// with the type-specific pin and rights, then a user-info read. Each failure returns that
		/// step's result at once and skips the later steps.
		/// </summary>
		private AtsResult DoLoginSteps(string userPin, out Ats_device_Description discoveryResult)
		{
			// This placeholder is always overwritten by the discovery result on the next line.
			AtsResult atsResult = new AtsResult();

			discoveryResult = RunDiscovery(atsConnectionOptions.Timeout, atsConnectionOptions.Retries, out atsResult);
			if (discoveryResult == null)
			{
				return atsResult;
			}
			// The null-conditional is redundant here because the null case already returned; it
			// only logs the description as JSON.
			Main.DoInfo(discoveryResult?.ToJsonString());

			// A zero encryption mode skips the key exchange. Any other value runs SetEncryption
			// with the configured password before login, so the login request is sent after the
			// new key is installed.
			if (discoveryResult.FWID_EncMode != 0)
			{
				atsResult = SetEncryption(atsConnectionOptions.Password, discoveryResult.FWID_EncMode);
				if (atsResult.resultCode != 0)
				{
					return atsResult;
				}
			}

			string pin;
			AtsAccessLevel atsAccessLevel = new AtsAccessLevel();
			// All three cases request the same control, monitor, diagnostic and log-read rights
			// and no download. They differ only in the pin source and in UPLOAD, which only
			// Installer sets.
			switch (connectionType)
			{
				case ConnectionType.Installer:
					{
						pin = atsConnectionOptions.InstallerPin;
						atsAccessLevel.UPLOAD = true;
						atsAccessLevel.DOWNLOAD = false;
						atsAccessLevel.CTRL = true;
						atsAccessLevel.MONITOR = true;
						atsAccessLevel.DIAG = true;
						atsAccessLevel.LOGREAD = true;
					}
					break;
				case ConnectionType.Controller:
					{
						pin = atsConnectionOptions.ControllerPin;
						atsAccessLevel.UPLOAD = false;
						atsAccessLevel.DOWNLOAD = false;
						atsAccessLevel.CTRL = true;
						atsAccessLevel.MONITOR = true;
						atsAccessLevel.DIAG = true;
						atsAccessLevel.LOGREAD = true;
					}
					break;
				case ConnectionType.User:
					{
						pin = userPin;
						atsAccessLevel.UPLOAD = false;
						atsAccessLevel.DOWNLOAD = false;
						atsAccessLevel.CTRL = true;
						atsAccessLevel.MONITOR = true;
						atsAccessLevel.DIAG = true;
						atsAccessLevel.LOGREAD = true;
					}
					break;
				// An unhandled connection type returns the last result, either discovery's or
				// SetEncryption's, without logging in. The caller therefore sees a success code
				// with no session established.
				default:
					{
						return atsResult;
					}
			}
			atsResult = DoLogin(pin, atsAccessLevel, AtsApplicationType.ManagementSoftware);
			// User info is read only after a successful login. A failed read leaves UserId
			// untouched and does not change the login result that is returned.
			if (atsResult.resultCode == 0 && GetUserInfo(out AtsUserInfo atsUserInfo))
			{
				UserId = atsUserInfo?.UserID ?? 0;
				Main.DoInfo("UserInfo: " + atsUserInfo?.ToJsonString());
			}
			return atsResult;
		}       
		/// <summary>
		/// Sends the disconnect request and discards its result. Exceptions propagate to
		/// Disconnect, which swallows them.
		/// </summary>
		private void DoLogoutSteps(AtsPanel atsPanel)
		{
			if (atsPanel == null)
			{
				return;
			}
			var ats_Device_Logout = new Ats_device_disconnect(atsPanel);
			var result = ats_Device_Logout.Execute(out IMessage responseMessage);
		}
		/// <summary>
		/// Returns false with a null user on any non-zero result code; the parsed user is built
		/// only from a successful response.
		/// </summary>
		internal bool GetUserInfo(out AtsUserInfo atsUserInfo)
		{
			atsUserInfo = null;

			var ats_getUserInfo = new Ats_get_UserInfo(atsPanel);
			var atsResult = ats_getUserInfo.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_return_userInfo = new Ats_return_UserInfo(responseMessage);
				atsUserInfo = new AtsUserInfo(ats_return_userInfo);
				return true;
			}
			return false;
		}

		#region AlarmCenter CONFIGURATION
		/// <summary>
		/// Each GetValid method returns the panel's bitset of configured items for one object kind,
		/// or null when the request fails. Bit i stands for the item numbered i + 1. Every consumer
		/// treats null as none configured.
		/// </summary>
		private BitArray GetValidZones()
		{
			BitArray validZones = null;
			var Ats_Get_ValidZones = new Ats_getValid_Zones(atsPanel);
			var atsResult = Ats_Get_ValidZones.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validZones = new Ats_return_validZones(responseMessage);
				validZones = ats_Return_validZones.BitSet;
			}
			return validZones;
		}
		/// <summary>
		/// Same pattern as GetValidZones, for areas.
		/// </summary>
		private BitArray GetValidAreas()
		{
			BitArray validAreas = null;
			var Ats_Get_ValidAreas = new Ats_getValid_Areas(atsPanel);
			var atsResult = Ats_Get_ValidAreas.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validAreas = new Ats_return_validAreas(responseMessage);
				validAreas = ats_Return_validAreas.BitSet;
			}
			return validAreas;
		}
		/// <summary>
		/// Same pattern, for outputs.
		/// </summary>
		private BitArray GetValidOutputs()
		{
			BitArray validOutputs = null;
			var Ats_Get_ValidOutputs = new Ats_getValid_Outputs(atsPanel);
			var atsResult = Ats_Get_ValidOutputs.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validOutputs = new Ats_return_validOutputs(responseMessage);
				validOutputs = ats_Return_validOutputs.BitSet;
			}
			return validOutputs;
		}
		/// <summary>
		/// Same pattern, for users. GetAtsUsers depends on it, and AddUser uses it indirectly to
		/// find a free index.
		/// </summary>
		private BitArray GetValidUsers()
		{
			BitArray validUsers = null;
			var Ats_Get_ValidUsers = new Ats_getValid_Users(atsPanel);
			var atsResult = Ats_Get_ValidUsers.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validUsers = new Ats_return_validUsers(responseMessage);
				validUsers = ats_Return_validUsers.BitSet;
			}
			return validUsers;
		}
		private BitArray GetValidUserGroups()
		{
			BitArray validUserGroups = null;
			var Ats_Get_ValidUserGroups = new Ats_getValid_UserGroups(atsPanel);
			var atsResult = Ats_Get_ValidUserGroups.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validUserGroups = new Ats_return_validUserGroups(responseMessage);
				validUserGroups = ats_Return_validUserGroups.BitSet;
			}
			return validUserGroups;
		}
		/// <summary>
		/// Same pattern, for central stations.
		/// </summary>
		private BitArray GetValidCentralStations()
		{
			BitArray validCentralStations = null;
			var Ats_Get_ValidCentralStations = new Ats_getValid_CSs(atsPanel);
			var atsResult = Ats_Get_ValidCentralStations.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validCSs = new Ats_return_validCSs(responseMessage);
				validCentralStations = ats_Return_validCSs.BitSet;
			}
			return validCentralStations;
		}
		/// <summary>
		/// Same pattern, using the panel's expander list.
		/// </summary>
		private BitArray GetValidExpanders()
		{
			BitArray validExpanders = null;
			var Ats_Get_ValidDgps = new Ats_getValid_Dgps(atsPanel);
			var atsResult = Ats_Get_ValidDgps.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validDgps = new Ats_return_validDgps(responseMessage);
				validExpanders = ats_Return_validDgps.BitSet;
			}
			return validExpanders;
		}
		/// <summary>
		/// Same pattern, using the panel's keypad list.
		/// </summary>
		private BitArray GetValidKeypads()
		{
			BitArray validKeypads = null;
			var Ats_Get_Rases = new Ats_getValid_Rases(atsPanel);
			var atsResult = Ats_Get_Rases.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validRas = new Ats_return_validRases(responseMessage);
				validKeypads = ats_Return_validRas.BitSet;
			}

			return validKeypads;
		}
		/// <summary>
		/// Same pattern, for triggers.
		/// </summary>
		private BitArray GetValidTriggers()
		{
			BitArray validTriggers = null;
			var Ats_Get_ValidTriggers = new Ats_getValid_Triggers(atsPanel);
			var atsResult = Ats_Get_ValidTriggers.Execute(out IMessage responseMessage);
			if (atsResult.resultCode == 0)
			{
				var ats_Return_validTriggers = new Ats_return_validTriggers(responseMessage);
				validTriggers = ats_Return_validTriggers.BitSet;
			}
			return validTriggers;
		}
		#endregion

		/// <summary>
		/// Asks for all user names in one request, then queries each user whose bit is set. Failing
		/// to get the valid set or the names yields an empty list; a failed single-user query drops
		/// only that user.
		/// </summary>
		internal UserList GetAtsUsers()
		{
			var validUsers = GetValidUsers();
			UserList atsUserList = new UserList();
			if (validUsers == null)
			{
				return atsUserList;
			}

			var ats_select_UserNames = new Ats_select_UserNames(atsPanel, validUsers);
			var result = ats_select_UserNames.Execute(out IMessage responseMessage);
			if (result.resultCode != 0)
			{
				return atsUserList;
			}

			foreach (var name in ats_select_UserNames.Names)
			{
				var index = name.Key;
				var userName = name.Value;
				// Name keys are 1-based while the bitset is 0-based. For example, user 3 is
				// checked against bit 2.
				if (validUsers[index - 1])
				{
					var atsResult = new Ats_select_User(atsPanel, index).Execute(out IMessage response);
					if (atsResult.resultCode == 0)
					{
						var ats_Return_User = new Ats_return_User(response);
						var atsUser = new AtsUser(index, userName);
						atsUser.Parse(ats_Return_User);
						// Each user costs one more request for its pin. When that request fails,
						// the user is still added with its Pin left as parsed.
						if (GetUserPin(index, out string pin).resultCode == 0)
						{
							atsUser.Pin = pin;
						}
						atsUserList.AddUser(index, atsUser);
					}
				}
			}

			return atsUserList;
		}
		/// <summary>
		/// Same two-stage read as GetAtsUsers, for user groups, except that no pin is read and
		/// entries are keyed by the index as a string.
		/// </summary>
		internal UserGroupList GetAtsUserGroups()
		{
			var validUserGroups = GetValidUserGroups();
			UserGroupList atsUserGroupList = new UserGroupList();
			if (validUserGroups == null)
			{
				return atsUserGroupList;
			}

			var ats_select_UserGroupNames = new Ats_select_UserGroupNames(atsPanel, validUserGroups);
			var result = ats_select_UserGroupNames.Execute(out IMessage responseMessage);
			if (result.resultCode != 0)
			{
				return atsUserGroupList;
			}

			foreach (var name in ats_select_UserGroupNames.Names)
			{
				var index = name.Key;
				var userGroupName = name.Value;
				if (validUserGroups[index - 1])
				{
					var atsResult = new Ats_select_UserGroup(atsPanel, index).Execute(out IMessage response);
					if (atsResult.resultCode == 0)
					{
						var ats_Return_UserGroup = new Ats_return_UserGroup(response);
						var atsUserGroup = new AtsUserGroup(index, userGroupName);
						atsUserGroup.Parse(ats_Return_UserGroup);
						atsUserGroupList.AddUserGroup(index.ToString(), atsUserGroup);
					}
				}
			}

			return atsUserGroupList;
		}
		/// <summary>
		/// Same two-stage read, for expanders, into a dictionary keyed by the index string.
		/// </summary>
		internal Dictionary<string, AtsExpander> GetAtsExpanders()
		{
			var validExpanders = GetValidExpanders();
			Dictionary<string, AtsExpander> atsExpanderDictionary = new Dictionary<string, AtsExpander>();
			if (validExpanders == null)
			{
				return atsExpanderDictionary;
			}

			var ats_select_DGPNames = new Ats_select_DGPNames(atsPanel, validExpanders);
			var result = ats_select_DGPNames.Execute(out IMessage responseMessage);
			if (result.resultCode != 0)
			{
				return atsExpanderDictionary;
			}

			foreach (var name in ats_select_DGPNames.Names)
			{
				var index = name.Key;
				var expanderName = name.Value;
				if (validExpanders[index - 1])
				{
					var atsResult = new Ats_select_DGP(atsPanel, index).Execute(out IMessage response);
					if (atsResult.resultCode == 0)
					{
						var ats_Return_DGP = new Ats_return_DGP(response);
						var atsExpander = new AtsExpander(index, expanderName);
						atsExpander.Parse(ats_Return_DGP);
						atsExpanderDictionary.Add(index.ToString(), atsExpander);
					}
				}
			}

			return atsExpanderDictionary;
		}
		/// <summary>
		/// Same two-stage read, for keypads, into a dictionary keyed by the index string.
		/// </summary>
		internal Dictionary<string, AtsKeypad> GetAtsKeypads()
		{
			var validKeypads = GetValidKeypads();
			Dictionary<string, AtsKeypad> atsKeypadDictionary = new Dictionary<string, AtsKeypad>();
			if (validKeypads == null)
			{
				return atsKeypadDictionary;
			}

			var ats_select_RASNames = new Ats_select_RASNames(atsPanel, validKeypads);
			var result = ats_select_RASNames.Execute(out IMessage responseMessage);
			if (result.resultCode != 0)
			{
				return atsKeypadDictionary;
			}

			foreach (var name in ats_select_RASNames.Names)
			{
				var index = name.Key;
				var keypadName = name.Value;
				if (validKeypads[index - 1])
				{
					var atsResult = new Ats_select_RAS(atsPanel, index).Execute(out IMessage response);
					if (atsResult.resultCode == 0)
					{
						var ats_Return_RAS = new Ats_return_RAS(response);
						var atsKeypad = new AtsKeypad(index, keypadName);
						atsKeypad.Parse(ats_Return_RAS);
						atsKeypadDictionary.Add(index.ToString(), atsKeypad);
					}
				}
			}

			return atsKeypadDictionary;
		}
		/// <summary>
		/// Same two-stage read, for triggers, into a dictionary keyed by the index string.
		/// </summary>
		internal Dictionary<string, AtsTrigger> GetAtsTriggers()
		{
			var validTriggers = GetValidTriggers();
			Dictionary<string, AtsTrigger> atsTriggerDictionary = new Dictionary<string, AtsTrigger>();
			if (validTriggers == null)
			{
				return atsTriggerDictionary;
			}

			var ats_select_TriggerNames = new Ats_select_TriggerNames(atsPanel, validTriggers);
			var result = ats_select_TriggerNames.Execute(out IMessage responseMessage);
			if (result.resultCode != 0)
			{
				return atsTriggerDictionary;
			}

			foreach (var name in ats_select_TriggerNames.Names)
			{
				var index = name.Key;
				var triggerName = name.Value;
				if (validTriggers[index - 1])
				{
					var atsResult = new Ats_select_Trigger(atsPanel, index).Execute(out IMessage response);
					if (atsResult.resultCode == 0)
					{
						var ats_Return_Trigger = new Ats_return_Trigger(response);
						var atsTrigger = new AtsTrigger(index, triggerName);
						atsTrigger.Parse(ats_Return_Trigger);
						atsTriggerDictionary.Add(index.ToString(), atsTrigger);
					}
				}
			}

			return atsTriggerDictionary;
		}
		/// <summary>
		/// Same two-stage read, for outputs, into a dictionary keyed by the index string.
		/// </summary>
		internal Dictionary<string, AtsOutput> GetAtsOutputs()
		{
			var validOutputs = GetValidOutputs();
			Dictionary<string, AtsOutput> atsOutputDictionary = new Dictionary<string, AtsOutput>();
			if (validOutputs == null)
			{
				return atsOutputDictionary;
			}

			var ats_select_OutputNames = new Ats_select_OutputNames(atsPanel, validOutputs);
			var result = ats_select_OutputNames.Execute(out IMessage responseMessage);
			if (result.resultCode != 0)
			{
				return atsOutputDictionary;
			}

			foreach (var name in ats_select_OutputNames.Names)
			{
				var index = name.Key;
				var outputName = name.Value;
				if (validOutputs[index - 1])
				{
					var atsResult = new Ats_select_Output(atsPanel, index).Execute(out IMessage response);
					if (atsResult.resultCode == 0)
					{
						var ats_Return_Output = new Ats_return_Output(response);
						var atsOutput = new AtsOutput(index, outputName);
						atsOutput.Parse(ats_Return_Output);
						atsOutputDictionary.Add(index.ToString(), atsOutput);
					}
				}
			}

			return atsOutputDictionary;
		}

		#region AlarmCenter SPECIFIC
		/// <summary>
		/// Unlike the GetAts methods, this takes the valid bitset from its caller and fetches only
		/// names, with no per-item detail request. Every zone receives the same commands list
		/// instance.
		/// </summary>
		private Dictionary<string, Zone> GetZones(BitArray validItems, List<ExternalAlarmCommand> commands)
		{
			var dictionary = new Dictionary<string, Zone>();
			if (validItems == null)
			{
				return dictionary;
			}

			var ats_select_ZoneNamesExt = new Ats_select_ZoneNamesExt(atsPanel, validItems);
			var atsResult = ats_select_ZoneNamesExt.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return dictionary;
			}

			foreach (var name in ats_select_ZoneNamesExt.Names)
			{
				var index = name.Key;
				var zoneName = name.Value;
				if (validItems[index - 1])
				{
					var zone = new Zone()
					{
						Id = index,
						Name = zoneName,
						Commands = commands,
					};
					dictionary.Add(index.ToString(), zone);
				}
			}

			return dictionary;
		}
		/// <summary>
		/// Lightweight holder used only while building a DeviceConfiguration. Commands is shared by
		/// reference across all objects of one kind.
		/// </summary>
		class AtsObject
		{
			public int Id { get; set; }
			public string Name { get; set; }
			public List<ExternalAlarmCommand> Commands { get; set; }
		}

		/// <summary>
		/// Zone and its sibling subclasses add nothing to AtsObject; they only give each Get method
		/// its own typed dictionary.
		/// </summary>
		class Zone : AtsObject
		{
		}
		/// <summary>
		/// Same as GetZones, using the panel's extended area-name request.
		/// </summary>
		private Dictionary<string, Area> GetAreas(BitArray validItems, List<ExternalAlarmCommand> commands)
		{
			var dictionary = new Dictionary<string, Area>();
			if (validItems == null)
			{
				return dictionary;
			}

			var ats_select_AreaNamesExt = new Ats_select_AreaNamesExt(atsPanel, validItems);
			var atsResult = ats_select_AreaNamesExt.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return dictionary;
			}

			foreach (var name in ats_select_AreaNamesExt.Names)
			{
				var index = name.Key;
				var areaName = name.Value;
				if (validItems[index - 1])
				{
					var area = new Area()
					{
						Id = index,
						Name = areaName,
						Commands = commands,
					};
					dictionary.Add(index.ToString(), area);
				}
			}

			return dictionary;
		}
		class Area : AtsObject
		{
		}
		/// <summary>
		/// Same as GetZones, using the output-name request.
		/// </summary>
		private Dictionary<string, Output> GetOutputs(BitArray validItems, List<ExternalAlarmCommand> commands)
		{
			var dictionary = new Dictionary<string, Output>();
			if (validItems == null)
			{
				return dictionary;
			}

			var ats_select_OutputNames = new Ats_select_OutputNames(atsPanel, validItems);
			var atsResult = ats_select_OutputNames.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return dictionary;
			}

			foreach (var name in ats_select_OutputNames.Names)
			{
				var index = name.Key;
				var outputName = name.Value;
				if (validItems[index - 1])
				{
					var output = new Output()
					{
						Id = index,
						Name = outputName,
						Commands = commands,
					};
					dictionary.Add(index.ToString(), output);
				}
			}

			return dictionary;
		}
		class Output : AtsObject
		{
		}
		/// <summary>
		/// Same as GetZones, for central stations.
		/// </summary>
		private Dictionary<string, CentralStation> GetCentralStations(BitArray validItems, List<ExternalAlarmCommand> commands)
		{
			var dictionary = new Dictionary<string, CentralStation>();
			if (validItems == null)
			{
				return dictionary;
			}

			var ats_select_CSNames = new Ats_select_CSNames(atsPanel, validItems);
			var atsResult = ats_select_CSNames.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return dictionary;
			}

			foreach (var name in ats_select_CSNames.Names)
			{
				var index = name.Key;
				var csName = name.Value;
				if (validItems[index - 1])
				{
					var central_station = new CentralStation()
					{
						Id = index,
						Name = csName,
						Commands = commands,
					};
					dictionary.Add(index.ToString(), central_station);
				}
			}

			return dictionary;
		}
		class CentralStation : AtsObject
		{
		}
		/// <summary>
		/// Same as GetZones, for expanders.
		/// </summary>
		private Dictionary<string, Expander> GetExpanders(BitArray validItems, List<ExternalAlarmCommand> commands)
		{
			var dictionary = new Dictionary<string, Expander>();
			if (validItems == null)
			{
				return dictionary;
			}

			var ats_select_DGPNames = new Ats_select_DGPNames(atsPanel, validItems);
			var atsResult = ats_select_DGPNames.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return dictionary;
			}

			foreach (var name in ats_select_DGPNames.Names)
			{
				var index = name.Key;
				var expanderName = name.Value;
				if (validItems[index - 1])
				{
					var expander = new Expander()
					{
						Id = index,
						Name = expanderName,
						Commands = commands,
					};
					dictionary.Add(index.ToString(), expander);
				}
			}

			return dictionary;
		}
		class Expander : AtsObject
		{
		}
		/// <summary>
		/// Same as GetZones, for keypads.
		/// </summary>
		private Dictionary<string, Keypad> GetKeypads(BitArray validItems, List<ExternalAlarmCommand> commands)
		{
			var dictionary = new Dictionary<string, Keypad>();
			if (validItems == null)
			{
				return dictionary;
			}

			var ats_select_RASNames = new Ats_select_RASNames(atsPanel, validItems);
			var atsResult = ats_select_RASNames.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return dictionary;
			}

			foreach (var name in ats_select_RASNames.Names)
			{
				var index = name.Key;
				var rasName = name.Value;
				if (validItems[index - 1])
				{
					var keypad = new Keypad()
					{
						Id = index,
						Name = rasName,
						Commands = commands,
					};
					dictionary.Add(index.ToString(), keypad);
				}
			}

			return dictionary;
		}
		class Keypad : AtsObject
		{
		}
		/// <summary>
		/// Same as GetZones, for triggers.
		/// </summary>
		private Dictionary<string, Trigger> GetTriggers(BitArray validItems, List<ExternalAlarmCommand> commands)
		{
			var dictionary = new Dictionary<string, Trigger>();
			if (validItems == null)
			{
				return dictionary;
			}

			var ats_select_TriggerNames = new Ats_select_TriggerNames(atsPanel, validItems);
			var atsResult = ats_select_TriggerNames.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return dictionary;
			}

			foreach (var name in ats_select_TriggerNames.Names)
			{
				var index = name.Key;
				var triggerName = name.Value;
				if (validItems[index - 1])
				{
					var trigger = new Trigger()
					{
						Id = index,
						Name = triggerName,
						Commands = commands,
					};
					dictionary.Add(index.ToString(), trigger);
				}
			}

			return dictionary;
		}
		class Trigger : AtsObject
		{
		}
		#endregion

		/// <summary>
		/// Fetches all seven valid bitsets first, then builds the configuration. It does not take
		/// atsPanelLock, so a concurrent Disconnect can clear the panel mid-read.
		/// </summary>
		internal DeviceConfiguration GetDeviceConfiguration(Ats_device_Description discoveryResult)
		{
			var validZones = GetValidZones();
			var validAreas = GetValidAreas();
			var validOutputs = GetValidOutputs();
			var validCs = GetValidCentralStations();
			var validDgps = GetValidExpanders();
			var validRases = GetValidKeypads();
			var validTriggers = GetValidTriggers();

			DeviceConfiguration deviceConfiguration = new DeviceConfiguration();

			PopulateDeviceData(ref deviceConfiguration, discoveryResult);
			PopulateZones(ref deviceConfiguration, validZones);
			PopulateAreas(ref deviceConfiguration, validAreas);
			PopulateOutputs(ref deviceConfiguration, validOutputs);
			PopulateCentralStations(ref deviceConfiguration, validCs);
			PopulateExpanders(ref deviceConfiguration, validDgps);
			PopulateKeypads(ref deviceConfiguration, validRases);
			PopulateTriggers(ref deviceConfiguration, validTriggers);
			// Must run after PopulateAreas because it walks the areas already added to the
			// configuration. Zones must also be present by then for the assignment to have
			// targets.
			PopulateRelationships(ref deviceConfiguration);
			PopulateDeviceConfigurationData(ref deviceConfiguration);

			return deviceConfiguration;
		}
		/// <summary>
		/// The valid bitset for each kind is fetched right before that kind is polled, all under
		/// atsPanelLock. Any exception discards the partly built state, sets it to null and returns
		/// HandleException's result.
		/// </summary>
		internal AtsResult GetStates(out DeviceState deviceState)
		{
			AtsResult atsResult = new AtsResult();
			try
			{
				lock (atsPanelLock)
				{
					deviceState = new DeviceState();

					var validZones = GetValidZones();
					PopulateStateZones(ref deviceState, validZones);
					var validAreas = GetValidAreas();
					PopulateStateAreas(ref deviceState, validAreas);
					var validOutputs = GetValidOutputs();
					PopulateStateOutputs(ref deviceState, validOutputs);
					var validCs = GetValidCentralStations();
					PopulateStateCentralStations(ref deviceState, validCs);
					var validDgps = GetValidExpanders();
					PopulateStateExpanders(ref deviceState, validDgps);
					var validRases = GetValidKeypads();
					PopulateStateKeypads(ref deviceState, validRases);
					var validTriggers = GetValidTriggers();
					PopulateStateTriggers(ref deviceState, validTriggers);
				}
			}
			catch (Exception exception)
			{
				deviceState = null;
				atsResult = AtsAlarmCenterCommand.HandleException(this, "GetStates", exception);
			}
			return atsResult;
		}
		/// <summary>
		/// Assembles the session key from two halves. With a key size of 16, bytes 0–7 come from
		/// the local random key and bytes 8–15 come from the key the panel returned.
		/// </summary>
		private void DoConfirmEncryption(IMessage confirmEncryptionResponse, int encryptionMode, byte[] sessionKey)
		{
			int encryptionKeySize = Utils.GetEncryptionKeySize(encryptionMode);
			byte[] newSessionKey = new byte[encryptionKeySize];
			// Copies encryptionKeySize / 2 bytes from the local array, which SetEncryption sizes
			// for the key.
			Buffer.BlockCopy(sessionKey, 0, newSessionKey, 0, encryptionKeySize / 2);
			// The parameter is reused for the panel's half of the key; the local half has already
			// been copied out above.
			sessionKey = atsPanel.ReadExternalSessionKey(confirmEncryptionResponse);
			Buffer.BlockCopy(sessionKey, 0, newSessionKey, encryptionKeySize / 2, encryptionKeySize / 2);
			IMessage message = atsPanel.CreateMessage("end.changeSessionKey");
			// The key actually installed is the one handed back through the async state of Send,
			// not newSessionKey itself.
			atsPanel.Send(message, newSessionKey, out IAsyncResult asyncResult);
			byte[] keyData = asyncResult.AsyncState as byte[];
			atsPanel.SetEncryptionKey(keyData);
		}
		/// <summary>
		/// The password-derived master key is installed first so that the key-change request is
		/// already encrypted. The session key exchanged afterwards replaces it. A refused key
		/// change returns its result and leaves the master key in place.
		/// </summary>
		private AtsResult SetEncryption(string password, int encryptionMode)
		{
			atsPanel.SetEncryptionKey(new AtsMasterKeyProvider(password).GetKeyData(encryptionMode));
			byte[] localKey = new byte[Utils.GetEncryptionKeySize(encryptionMode)];
			// These random bytes are the local contribution to the session key.
			// DoConfirmEncryption takes the first half of the key size from them.
			Utils.FillRandomBytes(localKey);
			var ats_Begin_ChangeSessionKey = new Ats_begin_changeSessionKey(atsPanel, localKey);
			var atsResult = ats_Begin_ChangeSessionKey.Execute(out IMessage responseMessage);
			if (atsResult.resultCode != 0)
			{
				return atsResult;
			}

			DoConfirmEncryption(responseMessage, encryptionMode, localKey);
			return atsResult;
		}
		/// <summary>
		/// Invoked by the monitor request when the panel reports the outcome. This is the only
		/// place monitoringStarted becomes true.
		/// </summary>
		private void OnStartMonitoringCompleted(bool success)
		{
			monitoringStarted = success;
		}
		/// <summary>
		/// The flag is reset before sending so that a stale true from an earlier session cannot
		/// survive. The return value reflects only the request's result code, not the callback.
		/// </summary>
		internal bool StartMonitoring()
		{
			monitoringStarted = false;
			var ats_Start_Monitor = new Ats_start_MONITOR(atsPanel, OnStartMonitoringCompleted);
			var atsResult = ats_Start_Monitor.Execute(out IMessage responseMessage);
			return atsResult.resultCode == 0;
		}
		/// <summary>
		/// Does nothing when not connected or when the panel never confirmed monitoring. A failing
		/// stop request is swallowed so that Disconnect can continue its teardown.
		/// </summary>
		internal void StopMonitoring()
		{
			if (!IsConnected)
			{
				return;
			}
			if (!monitoringStarted)
			{
				return;
			}
			var ats_Stop_Monitor = new Ats_stop_MONITOR(atsPanel);
			try
			{
				_ = ats_Stop_Monitor.Execute(out IMessage responseMessage);
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Opens the log, reads records one at a time until the record ids wrap around to the first
		/// one, writes them as semicolon-separated lines to the file, and always closes the log.
		/// The result returned is the close result, or HandleException's result if anything throws.
		/// </summary>
		internal AtsResult DownloadLog(string destinationFilenameString)
		{
			AtsResult openLog()
			{
				var ats_Open_Log = new Ats_open_LOG(atsPanel);
				return ats_Open_Log.Execute(out IMessage responseMessage);
			}
			AtsResult closeLog()
			{
				var ats_Close_Log = new Ats_close_LOG(atsPanel);
				return ats_Close_Log.Execute(out IMessage responseMessage);
			}

			AtsResult atsResult = new AtsResult();
			try
			{
				atsResult = openLog();

				if (atsResult.resultCode != 0)
				{
					return atsResult;
				}

				try
				{
					Dictionary<string, bool> logLines = new Dictionary<string, bool>();
					string logItem;
					var unique_id = 0;
					var unique_id_new = 0;

					// The header is inserted into the same dictionary first, with its column names
					// in the same order as the fields of each record line.
					logLines.Add("Event_ID;Event_IDValue;Event_source;Event_sourceValue;Source_ID;Area;DetailsSiren;DetailsTamper;DetailsCS;SessionType;DetailsRAS;DetailsBatteryRes;DetailsSubDGP;Event_text;User_card_size;LogType;LogTypeValue", true);
					do
					{
						atsResult = getLogNext(out IMessage response);
						if (atsResult.resultCode != 0)
						{
							break;
						}
						var ats_Return_getLOG = new Ats_return_getLOG(response);
						unique_id_new = ats_Return_getLOG.Unique_id;

						// A field value of -1 is written as an empty column. Numeric codes are
						// followed by their enum names, so each code appears as both a number and
						// a label.
						logItem = $"{ats_Return_getLOG.Event_ID};{(EventType)ats_Return_getLOG.Event_ID};{ats_Return_getLOG.Event_source};{(EventSource)ats_Return_getLOG.Event_source.Value};{((ats_Return_getLOG.Source_ID != -1) ? ats_Return_getLOG.Source_ID.ToString() : "")};{((ats_Return_getLOG.Area != -1) ? ats_Return_getLOG.Area.ToString() : "")};{((ats_Return_getLOG.DetailsSiren != -1) ? ats_Return_getLOG.DetailsSiren.ToString() : "")};{((ats_Return_getLOG.DetailsTamper != -1) ? ats_Return_getLOG.DetailsTamper.ToString() : "")};{((ats_Return_getLOG.DetailsCS != -1) ? ats_Return_getLOG.DetailsCS.ToString() : "")};{((ats_Return_getLOG.SessionType != -1) ? ats_Return_getLOG.SessionType.ToString() : "")};{((ats_Return_getLOG.DetailsRAS != -1) ? ats_Return_getLOG.DetailsRAS.ToString() : "")};{((ats_Return_getLOG.DetailsBatteryRes != -1) ? ats_Return_getLOG.DetailsBatteryRes.ToString() : "")};{((ats_Return_getLOG.DetailsSubDGP != -1) ? ats_Return_getLOG.DetailsSubDGP.ToString() : "")};{ats_Return_getLOG.Event_text};{((ats_Return_getLOG.User_card_size != -1) ? ats_Return_getLOG.User_card_size.ToString() : "")};{ats_Return_getLOG.LogType};{(LogType)ats_Return_getLOG.LogType}";
						// Identical lines are stored once, because the full line text is the
						// dictionary key.
						if (!logLines.ContainsKey(logItem))
						{
							logLines.Add(logItem, true);
						}

						// The first record's id becomes the stop marker. With ids 7, 8, 9, 7, the
						// first pass sets unique_id to 7 and resets unique_id_new to 0. The loop
						// then continues through 8 and 9 and stops when 7 comes back. If the first
						// id is 0, reading stops after one record.
						if (unique_id == 0)
						{
							unique_id = unique_id_new;
							unique_id_new = 0;
						}

						// Progress is reported as the first id and the latest id. After the first
						// record this is (0, 7, 0) in the example above.
						OnUpdateProgressCallback?.Invoke(0, unique_id, unique_id_new);
					}
					while (unique_id != unique_id_new);
					StringBuilder stringBuilder = new StringBuilder();
					foreach (KeyValuePair<string, bool> item in logLines)
					{
						stringBuilder.AppendLine(item.Key);
					}
					// Passing false for append replaces any existing file. WriteLine adds one more
					// line break after the text, which already ends with one.
					using (StreamWriter streamWriter = new StreamWriter(destinationFilenameString, false, Encoding.UTF8))
					{
						streamWriter.WriteLine(stringBuilder.ToString());
					}
				}
				finally
				{
					// Runs even when reading or writing throws, so the panel's log is always
					// closed. Its result replaces whatever the read loop produced.
					atsResult = closeLog();
				}
				return atsResult;
			}
			catch (Exception exception)
			{
				return AtsAlarmCenterCommand.HandleException(this, "DownloadLog", exception);
			}
		}
#region USERS MODIFICATION

		/// <summary>
		/// Picks the smallest positive index not used by any readable user, inserts the user from
		/// JSON there, then sets its pin. userId is set to the new index before the insert, so it
		/// is reported even when the insert fails.
		/// </summary>
		internal AtsResult AddUser(string userDataAsJson, out int userId)
		{
			userId = 0;
			try
			{
				List<int> usedIndexes = new List<int>();
				foreach (var user in GetAtsUsers().GetValues())
				{
					usedIndexes.Add(user.Index);
				}
				// Except is lazy, so only as many candidates are generated as needed. With used
				// indexes 1, 2 and 4, the new index is 3.
				var newIndex = Enumerable.Range(1, int.MaxValue).Except(usedIndexes).FirstOrDefault();
				userId = newIndex;
				AtsUser atsUser = JsonConvert.DeserializeObject<AtsUser>(userDataAsJson);
				atsUser.UserId = newIndex;
				atsUser.Index = atsUser.UserId;


				Ats_insert_User Ats_Insert_User = new Ats_insert_User(atsPanel, atsUser);

				var result = Ats_Insert_User.Execute(out IMessage responseMessage);
				if (result.resultCode == 0)
				{
					// The pin is set in a separate session after the insert. If that fails, the
					// user just inserted is deleted and the pin failure is returned.
					result =  ModifyUserPin(userId, atsUser.Pin);
					if (result.resultCode != 0)
					{
						DeleteUser(userId);
					}
				}

				return result;
			}
			catch (Exception exception)
			{
				return AtsAlarmCenterCommand.HandleException(this, "AddUser", exception);
			}
		}
		/// <summary>
		/// userPin stays null unless the panel answers with a zero result code. Exceptions become a
		/// HandleException result rather than being thrown.
		/// </summary>
		internal AtsResult GetUserPin(int userId, out string userPin)
		{

			AtsResult atsResult = new AtsResult();
			userPin = null;
			try
			{
				Ats_select_getPIN ats_Select_GetPin = new Ats_select_getPIN(atsPanel, userId);
				atsResult = ats_Select_GetPin.Execute(out IMessage responseMessage);
				if (atsResult.resultCode == 0)
				{
					var ats_Return_GetPin = new Ats_return_getPIN(responseMessage);
					userPin = ats_Return_GetPin.userPIN;
				}
				return atsResult;
			}
			catch (Exception exception)
			{
				return AtsAlarmCenterCommand.HandleException(this, "GetUserPin", exception);
			}
		}
		/// <summary>
		/// The pin is set inside a session that is always destroyed, even when setting the pin
		/// throws. Failure is detected only through exceptions, which HandleException turns into
		/// the result.
		/// </summary>
		internal AtsResult ModifyUserPin(int userId, string newPin)
		{
			AtsResult atsResult = new AtsResult();

			try
			{
				Ats_createCC_USER ats_Create_CC_USER = new Ats_createCC_USER(atsPanel);

				ats_Create_CC_USER.CreateSession();

				try
				{
					ats_Create_CC_USER.UserSetPin(userId, newPin);
				}
				finally
				{
					ats_Create_CC_USER.DestroySession();
				}					
			}
			catch (Exception exception)
			{
				atsResult = AtsAlarmCenterCommand.HandleException(this, "ModifyUserPin", exception);
			}
			return atsResult;
		}
		/// <summary>
		/// An empty or null pin in the JSON means keep the current pin. It is read from the panel
		/// so that the insert does not overwrite it, and it is then set again through
		/// ModifyUserPin.
		/// </summary>
		internal AtsResult ModifyUser(int userId, string userDataAsJson)
		{
			AtsResult atsResult = new AtsResult();
			atsResult.resultCode = 0;
			atsResult.errorMessage = null;

			try
			{
				var atsUser = JsonConvert.DeserializeObject<AtsUser>(userDataAsJson);
				atsUser.UserId = userId;
				atsUser.Index = userId;
				if (atsUser.Pin == null || atsUser.Pin == "")
				{
					atsResult = GetUserPin(userId, out string pin);
					if (atsResult.resultCode != 0)
					{
						return atsResult;
					}
					atsUser.Pin = pin;
				}
				Ats_insert_User ats_Insert_User = new Ats_insert_User(atsPanel, atsUser);
				
				atsResult = ats_Insert_User.Execute(out IMessage responseMessage);
				// Skipped for an empty pin. A null pin read back from the panel does not match "",
				// so ModifyUserPin is still called with it.
				if (atsResult.resultCode == 0 && atsUser.Pin != "")
				{
					atsResult = ModifyUserPin(userId, atsUser.Pin);
				}
			}
			catch (Exception exception)
			{
				atsResult = AtsAlarmCenterCommand.HandleException(this, "ModifyUser", exception);
			}
			return atsResult;
		}
		/// <summary>
		/// Builds a list of 16 flags with only the second one set and passes it to the delete
		/// request alongside the user id.
		/// </summary>
		internal AtsResult DeleteUser(int userId)
		{
			List<bool> deletePinType = new List<bool>();
			for (int i = 1; i <= 16; i++)
			{
				if (i == 2)
				{
					deletePinType.Add(true);
				}
				else
				{
					deletePinType.Add(false);
				}
			}

			AtsResult atsResult;
			try
			{
				Ats_deleteM_User ats_Delete_User = new Ats_deleteM_User(atsPanel, userId, deletePinType);
				atsResult = ats_Delete_User.Execute(out IMessage responseMessage);
			}
			catch (Exception exception)
			{
				atsResult = AtsAlarmCenterCommand.HandleException(this, "ModifyUser", exception);
			}

			return atsResult;
		}
		/// <summary>
		/// Builds the return object whenever a response arrives, even on a non-zero result code, so
		/// callers must check the result before trusting the data.
		/// </summary>
		internal AtsResult GetSYS0(out Ats_return_SYS0 ats_return_SYS0)
		{
			ats_return_SYS0 = null;

			var ats_Select_SYS0 = new Ats_select_SYS0(AtsPanel);
			var result = ats_Select_SYS0.Execute(out IMessage responseMessage);
			if (responseMessage != null)
			{
				ats_return_SYS0 = new Ats_return_SYS0(responseMessage);
			}
			return result;
		}

		#endregion


		/// <summary>
		/// Every field becomes null when the discovery result or that particular value is missing;
		/// nothing here throws on null input.
		/// </summary>
		internal static void PopulateDeviceData(ref DeviceConfiguration deviceConfiguration, Ats_device_Description discoveryResult)
		{
			deviceConfiguration.AlarmCenterName = discoveryResult?.DeviceName?.ToString();
			deviceConfiguration.ProductName = discoveryResult?.FWID_ProductName?.ToString();
			deviceConfiguration.FirmwareVersion = discoveryResult?.FWID_FirmwareVersion?.ToString();
			deviceConfiguration.SerialNumber = discoveryResult?.FWID_SerialNumber?.ToString();
			deviceConfiguration.MAC = discoveryResult?.Mac?.ToString();
		}
		/// <summary>
		/// Each zone is added under its index string. The zone command list is then registered once
		/// per zone, so the same commands are offered once for each zone present. No zones means no
		/// zone commands are registered.
		/// </summary>
		private void PopulateZones(ref DeviceConfiguration deviceConfiguration, BitArray validItems)
		{
			var dictionary = GetZones(validItems, DeviceCommandExtension.GetZoneCommands());
			foreach (var zone in dictionary)
			{
				ObjectConfiguration objectConfiguration = new ObjectConfiguration()
				{
					Name = zone.Value.Name
				};
				deviceConfiguration.AddObject(ExternalAlarmObjectType.Zone, zone.Key, objectConfiguration);
				foreach (var command in zone.Value.Commands)
				{
					deviceConfiguration.AddSupportedCommand(ExternalAlarmObjectType.Zone, command);
				}
			}
		}
		/// <summary>
		/// Same as PopulateZones, for areas.
		/// </summary>
		private void PopulateAreas(ref DeviceConfiguration deviceConfiguration, BitArray validItems)
		{
			var dictionary = GetAreas(validItems, DeviceCommandExtension.GetAreaCommands());
			foreach (var area in dictionary)
			{
				ObjectConfiguration objectConfiguration = new ObjectConfiguration()
				{
					Name = area.Value.Name
				};
				deviceConfiguration.AddObject(ExternalAlarmObjectType.Area, area.Key, objectConfiguration);
				foreach (var command in area.Value.Commands)
				{
					deviceConfiguration.AddSupportedCommand(ExternalAlarmObjectType.Area, command);
				}
			}
		}
		/// <summary>
		/// Same as PopulateZones, for outputs.
		/// </summary>
		private void PopulateOutputs(ref DeviceConfiguration deviceConfiguration, BitArray validItems)
		{
			var dictionary = GetOutputs(validItems, DeviceCommandExtension.GetOutputCommands());
			foreach (var output in dictionary)
			{
				ObjectConfiguration objectConfiguration = new ObjectConfiguration()
				{
					Name = output.Value.Name
				};
				deviceConfiguration.AddObject(ExternalAlarmObjectType.Output, output.Key, objectConfiguration);
				foreach (var command in output.Value.Commands)
				{
					deviceConfiguration.AddSupportedCommand(ExternalAlarmObjectType.Output, command);
				}
			}
		}
		/// <summary>
		/// Same as PopulateZones, for central stations.
		/// </summary>
		private void PopulateCentralStations(ref DeviceConfiguration deviceConfiguration, BitArray validItems)
		{
			var dictionary = GetCentralStations(validItems, DeviceCommandExtension.GetCentralStationCommands());
			foreach (var central_station in dictionary)
			{
				ObjectConfiguration objectConfiguration = new ObjectConfiguration()
				{
					Name = central_station.Value.Name
				};
				deviceConfiguration.AddObject(ExternalAlarmObjectType.CentralStation, central_station.Key, objectConfiguration);
				foreach (var command in central_station.Value.Commands)
				{
					deviceConfiguration.AddSupportedCommand(ExternalAlarmObjectType.CentralStation, command);
				}
			}
		}
		/// <summary>
		/// Same as PopulateZones, for expanders.
		/// </summary>
		private void PopulateExpanders(ref DeviceConfiguration deviceConfiguration, BitArray validItems)
		{
			var dictionary = GetExpanders(validItems, DeviceCommandExtension.GetExpanderCommands());
			foreach (var expander in dictionary)
			{
				ObjectConfiguration objectConfiguration = new ObjectConfiguration()
				{
					Name = expander.Value.Name
				};
				deviceConfiguration.AddObject(ExternalAlarmObjectType.Expander, expander.Key, objectConfiguration);
				foreach (var command in expander.Value.Commands)
				{
					deviceConfiguration.AddSupportedCommand(ExternalAlarmObjectType.Expander, command);
				}
			}
		}
		/// <summary>
		/// Same as PopulateZones, for keypads.
		/// </summary>
		private void PopulateKeypads(ref DeviceConfiguration deviceConfiguration, BitArray validItems)
		{
			var dictionary = GetKeypads(validItems, DeviceCommandExtension.GetKeypadCommands());
			foreach (var keypad in dictionary)
			{
				ObjectConfiguration objectConfiguration = new ObjectConfiguration()
				{
					Name = keypad.Value.Name
				};
				deviceConfiguration.AddObject(ExternalAlarmObjectType.Keypad, keypad.Key, objectConfiguration);
				foreach (var command in keypad.Value.Commands)
				{
					deviceConfiguration.AddSupportedCommand(ExternalAlarmObjectType.Keypad, command);
				}
			}
		}
		/// <summary>
		/// Same as PopulateZones, for triggers.
		/// </summary>
		private void PopulateTriggers(ref DeviceConfiguration deviceConfiguration, BitArray validItems)
		{
			var dictionary = GetTriggers(validItems, DeviceCommandExtension.GetTriggerCommands());
			foreach (var trigger in dictionary)
			{
				ObjectConfiguration objectConfiguration = new ObjectConfiguration()
				{
					Name = trigger.Value.Name
				};
				deviceConfiguration.AddObject(ExternalAlarmObjectType.Trigger, trigger.Key, objectConfiguration);
				foreach (var command in trigger.Value.Commands)
				{
					deviceConfiguration.AddSupportedCommand(ExternalAlarmObjectType.Trigger, command);
				}
			}
		}
		/// <summary>
		/// Sends one request per configured area for the bitset of zones assigned to it. An area
		/// whose request fails simply gets no assignments.
		/// </summary>
		private void PopulateRelationships(ref DeviceConfiguration deviceConfiguration)
		{
			foreach (var o in deviceConfiguration.Objects)
			{
				if (o.Key == ExternalAlarmObjectType.Area)
				{
					foreach (var @object in o.Value)
					{
						// The keys were written by index.ToString in GetAreas, so they always
						// parse back to the area number.
						var id = int.Parse(@object.Key);

						var ats_Get_ZonesAssignedToAreas = new Ats_get_ZonesAssignedToAreas(atsPanel, id);
						var atsResult = ats_Get_ZonesAssignedToAreas.Execute(out IMessage responseMessage);
						if (atsResult.resultCode == 0)
						{
							var ats_return_ZonesAssignedToAreas = new Ats_return_ZonesAssignedToAreas(responseMessage);
							var validItems = ats_return_ZonesAssignedToAreas.BitSet;
							deviceConfiguration.ProcessZonesAssignedToArea(@object.Key, validItems);
						}
					}
				}
			}
		}
		/// <summary>
		/// PinLength is left at its default when the system read fails.
		/// </summary>
		private void PopulateDeviceConfigurationData(ref DeviceConfiguration deviceConfiguration)
		{
			if (GetSYS0(out Ats_return_SYS0 ats_return_SYS0).resultCode == 0)
			{
				deviceConfiguration.PinLength = ats_return_SYS0.sysPinLen; 
			}
		}
		/// <summary>
		/// Each set bit i is polled as item i + 1; for example, bit 0 is zone 1. Each stat entry
		/// that is true and names an ExternalAlarmState adds that state. Every other entry calls
		/// AddEmptyState, so one zone can trigger several empty-state calls.
		/// </summary>
		private void PopulateStateZones(ref DeviceState deviceState, BitArray validItems)
		{
			if (validItems == null)
			{
				return;
			}
			for (int i = 0; i < validItems.Count; i++)
			{
				if (validItems[i])
				{
					int index = i + 1;
					var ats_GetSTAT_Zone = new Ats_getSTAT_ZONE(atsPanel, index);
					var atsResult = ats_GetSTAT_Zone.Execute(out IMessage responseMessage);
					if (atsResult.resultCode == 0)
					{
						var atsStatZone = new AtsStatZone(responseMessage);
						foreach (var stat in atsStatZone.Data)
						{
							// An entry with no value, a false value, or a key that matches no
							// ExternalAlarmState name all take the empty-state branch.
							if (stat.Value.HasValue && stat.Value.Value && Enum.TryParse(stat.Key, out ExternalAlarmState state))
								deviceState.AddState(ExternalAlarmObjectType.Zone, index.ToString(), state);
							else
								deviceState.AddEmptyState(ExternalAlarmObjectType.Zone, index.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Same per-item polling as PopulateStateZones, for areas.
		/// </summary>
		private void PopulateStateAreas(ref DeviceState deviceState, BitArray validItems)
		{
			if (validItems == null)
			{
				return;
			}
			for (int i = 0; i < validItems.Count; i++)
			{
				if (validItems[i])
				{
					int index = i + 1;
					var Ats_getSTAT_Area = new Ats_getSTAT_AREA(atsPanel, index);
					var atsResult = Ats_getSTAT_Area.Execute(out IMessage responseMessage);
					if (atsResult.resultCode == 0)
					{
						var ats_returnSTAT_AREA = new Ats_returnSTAT_AREA(responseMessage);
						foreach (var stat in ats_returnSTAT_AREA.Data)
						{
							if (stat.Value.HasValue && stat.Value.Value && Enum.TryParse(stat.Key, out ExternalAlarmState state))
								deviceState.AddState(ExternalAlarmObjectType.Area, index.ToString(), state);
							else
								deviceState.AddEmptyState(ExternalAlarmObjectType.Area, index.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Same per-item polling, for outputs.
		/// </summary>
		private void PopulateStateOutputs(ref DeviceState deviceState, BitArray validItems)
		{
			if (validItems == null)
			{
				return;
			}
			for (int i = 0; i < validItems.Count; i++)
			{
				if (validItems[i])
				{
					int index = i + 1;
					var ats_GetSTAT_Output = new Ats_getSTAT_OUT(atsPanel, index);
					var atsResult = ats_GetSTAT_Output.Execute(out IMessage responseMessage);
					if (atsResult.resultCode == 0)
					{
						var atsStatOutput = new AtsStatOutput(responseMessage);
						foreach (var stat in atsStatOutput.Data)
						{
							if (stat.Value.HasValue && stat.Value.Value && Enum.TryParse(stat.Key, out ExternalAlarmState state))
								deviceState.AddState(ExternalAlarmObjectType.Output, index.ToString(), state);
							else
								deviceState.AddEmptyState(ExternalAlarmObjectType.Output, index.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Same per-item polling, for central stations.
		/// </summary>
		private void PopulateStateCentralStations(ref DeviceState deviceState, BitArray validItems)
		{
			if (validItems == null)
			{
				return;
			}
			for (int i = 0; i < validItems.Count; i++)
			{
				if (validItems[i])
				{
					int index = i + 1;
					var ats_GetSTAT_CS = new Ats_getSTAT_CS(atsPanel, index);
					var atsResult = ats_GetSTAT_CS.Execute(out IMessage responseMessage);
					if (atsResult.resultCode == 0)
					{
						var atsStatCS = new AtsStatCentralStation(responseMessage);
						foreach (var stat in atsStatCS.Data)
						{
							if (stat.Value.HasValue && stat.Value.Value && Enum.TryParse(stat.Key, out ExternalAlarmState state))
								deviceState.AddState(ExternalAlarmObjectType.CentralStation, index.ToString(), state);
							else
								deviceState.AddEmptyState(ExternalAlarmObjectType.CentralStation, index.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Same per-item polling, for expanders.
		/// </summary>
		private void PopulateStateExpanders(ref DeviceState deviceState, BitArray validItems)
		{
			if (validItems == null)
			{
				return;
			}
			for (int i = 0; i < validItems.Count; i++)
			{
				if (validItems[i])
				{
					int index = i + 1;
					var ats_GetSTAT_Expander = new Ats_getSTAT_DGP(atsPanel, index);
					var atsResult = ats_GetSTAT_Expander.Execute(out IMessage responseMessage);
					if (atsResult.resultCode == 0)
					{
						var atsStatDGP = new AtsStatExpander(responseMessage);
						foreach (var stat in atsStatDGP.Data)
						{
							if (stat.Value.HasValue && stat.Value.Value && Enum.TryParse(stat.Key, out ExternalAlarmState state))
								deviceState.AddState(ExternalAlarmObjectType.Expander, index.ToString(), state);
							else
								deviceState.AddEmptyState(ExternalAlarmObjectType.Expander, index.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Same per-item polling, for keypads.
		/// </summary>
		private void PopulateStateKeypads(ref DeviceState deviceState, BitArray validItems)
		{
			if (validItems == null)
			{
				return;
			}
			for (int i = 0; i < validItems.Count; i++)
			{
				if (validItems[i])
				{
					int index = i + 1;
					var ats_GetSTAT_Ras = new Ats_getSTAT_RAS(atsPanel, index);
					var atsResult = ats_GetSTAT_Ras.Execute(out IMessage responseMessage);
					if (atsResult.resultCode == 0)
					{
						var atsStatRas = new AtsStatKeypad(responseMessage);
						foreach (var stat in atsStatRas.Data)
						{
							if (stat.Value.HasValue && stat.Value.Value && Enum.TryParse(stat.Key, out ExternalAlarmState state))
								deviceState.AddState(ExternalAlarmObjectType.Keypad, index.ToString(), state);
							else
								deviceState.AddEmptyState(ExternalAlarmObjectType.Keypad, index.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Same per-item polling, for triggers.
		/// </summary>
		private void PopulateStateTriggers(ref DeviceState deviceState, BitArray validItems)
		{
			if (validItems == null)
			{
				return;
			}
			for (int i = 0; i < validItems.Count; i++)
			{
				if (validItems[i])
				{
					int index = i + 1;
					var ats_GetSTAT_Trigger = new Ats_getSTAT_TRIGG(atsPanel, index);
					var atsResult = ats_GetSTAT_Trigger.Execute(out IMessage responseMessage);
					if (atsResult.resultCode == 0)
					{
						var atsStatTrigger = new AtsStatTrigger(responseMessage);
						foreach (var stat in atsStatTrigger.Data)
						{
							if (stat.Value.HasValue && stat.Value.Value && Enum.TryParse(stat.Key, out ExternalAlarmState state))
								deviceState.AddState(ExternalAlarmObjectType.Trigger, index.ToString(), state);
							else
								deviceState.AddEmptyState(ExternalAlarmObjectType.Trigger, index.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// Each call sends a new request with no position argument, so which record comes back
		/// depends on the panel's log cursor, which was opened by DownloadLog.
		/// </summary>
		private AtsResult getLogNext(out IMessage response)
		{
			response = null;
			Ats_select_getLOG ats_Select_GetLog = new Ats_select_getLOG(atsPanel);
			return ats_Select_GetLog.Execute(out response);
		}
	}
}
