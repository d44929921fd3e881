/*
 * Implements a PIN pad driver that holds no device state of its own and forwards each operation
 * over a WCF net.tcp duplex channel to a remote comms agent service. The constructor builds the
 * endpoint from configuration and opens the channel with this object as the callback target. It
 * then asks the remote side to create its own PIN pad object from the same configuration and the
 * current tags. Each operation copies the shared tags object into a dictionary, passes it by
 * reference, and writes the returned dictionary back, so tag values set remotely become visible
 * locally. Event log and trace callbacks from the agent are raised again through the base class.
 * Communication failures are converted to PTxCoreException with operator text, except in Dispose
 * and IsOpen, which swallow them.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Data.SqlServerCe;
using System.ServiceModel;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// Multiple concurrency lets the agent's callbacks (EventLogEventHandler, TraceEventHandler) be
    /// dispatched while a proxy call is still waiting for its reply, and possibly on several
    /// threads at once, so those handlers must tolerate running concurrently with the operation in
    /// progress.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CommsAgentPINPadObject : PINPadDrivers.PINPadBase, 
		PINPadDrivers.IPINPad, PINPadDrivers.ICommsAgentPINPadApiEvents
    {
		public const string Name = "DALVALIO PINPad Comms Agent";
		public const string ShortName = "B2CommsAgent";

		/// <summary>
		/// Owns the connection to the agent and is created with this object as the callback
		/// instance; Dispose closes it normally and AbortRemotePINPad tears it down on failure.
		/// </summary>
		DuplexChannelFactory<PINPadDrivers.ICommsAgentPINPadApi> _remotePINPadChannel;
		/// <summary>
		/// Proxy to the agent, also usable as an ICommunicationObject (see AbortRemotePINPad); it
		/// stays null if the constructor fails before CreateChannel runs.
		/// </summary>
		PINPadDrivers.ICommsAgentPINPadApi _remotePinpadObj;

        public CommsAgentPINPadObject(PTxCoreConfig configObj, TagsObject tagsObj) : base(configObj, tagsObj)
        {
			// These local flags do not decide what IsSignatureCaptureSupported and
			// IsPinOperationsSupported return, because both properties are overridden below to ask
			// the remote side on every read.
			_signatureCaptureSupported = false;
			_pinOperationsSupported = true;

			try
			{
				EndpointAddress ep = 
					new EndpointAddress(
						String.Format("net.tcp://{0}:{1}/PTxCommsAgent", 
						configObj.CommsAgent.IPAddress, configObj.CommsAgent.IPPort));

				// The agent must expose the same security mode, or the first call fails and lands
				// in one of the catch blocks below.
				NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
				// Every proxy call, including those that wait on the cardholder, must finish
				// within 125 seconds; a call that runs longer raises a TimeoutException, which the
				// general catch blocks convert to PTxCoreException.
				binding.SendTimeout = new TimeSpan(0, 0, 125);
				// In buffered transfer mode WCF requires MaxBufferSize and MaxReceivedMessageSize
				// to be equal, so change both together; setting them to Int32.MaxValue removes the
				// default size limits for large payloads such as download files or tag maps.
				binding.MaxBufferSize = Int32.MaxValue;
                binding.MaxReceivedMessageSize = Int32.MaxValue;
				binding.MaxBufferPoolSize = Int32.MaxValue;

				// Passing this as the callback instance routes the agent's
				// ICommsAgentPINPadApiEvents calls to EventLogEventHandler and TraceEventHandler
				// on this object.
				_remotePINPadChannel = 
					new DuplexChannelFactory<PINPadDrivers.ICommsAgentPINPadApi>(this, binding, ep);

				// CreateChannel does not connect by itself; the channel opens implicitly on the
				// first call, so the next line is the first network round trip.
				_remotePinpadObj = _remotePINPadChannel.CreateChannel();

				// Unlike the later operations, the tags map is passed by value here, so anything
				// the agent changes in it during creation is not copied back into _tagsObj.
				_remotePinpadObj.CreatePinpadObj(configObj, _tagsObj.ToMap());
			}
			catch (CommunicationObjectFaultedException)
			{
				// The constructor is throwing, so the caller never receives an instance to
				// Dispose; aborting here releases the channel and factory. A faulted channel gets
				// the plain CommsAgentError text with no detail.
				AbortRemotePINPad();
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				// A fault carrying ExceptionDetail means the agent itself threw; its message is
				// appended to the operator text, and the remote exception's type name (from
				// Detail.Type) is passed on.
				AbortRemotePINPad();
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				AbortRemotePINPad();
				// Any other failure, such as a timeout or a refused connection, reports the local
				// exception's message and its type name.
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Performs a last tags round trip and then shuts the connection down. Every exception is
		/// swallowed, so Dispose does not fail because of the agent or the channel. Closing the
		/// factory also closes the channels it created. The finally block aborts whenever the
		/// factory did not reach Closed. That covers a faulted factory, a failure before Close was
		/// reached, and Close itself throwing.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				_remotePinpadObj.Dispose(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				// Calling Close on a faulted communication object throws, so a faulted factory is
				// left for the Abort in the finally block.
				if ((_remotePINPadChannel != null)
				&&  (_remotePINPadChannel.State != CommunicationState.Faulted))
					_remotePINPadChannel.Close();
			}
			catch (CommunicationObjectFaultedException)
			{
			}
			catch (FaultException<ExceptionDetail>)
			{
			}
			catch (Exception)
			{
			}
			finally
			{
				if ((_remotePINPadChannel != null)
				&&  (_remotePINPadChannel.State != CommunicationState.Closed))
					AbortRemotePINPad();
			}
		}

		/// <summary>
		/// Abort returns without waiting for the remote side, which suits error paths. Both null
		/// checks are needed because construction can fail before either field is assigned, for
		/// example when building the endpoint address throws.
		/// </summary>
		private void AbortRemotePINPad()
		{
			if (_remotePinpadObj != null)
				((ICommunicationObject)_remotePinpadObj).Abort();
			if (_remotePINPadChannel != null)
				_remotePINPadChannel.Abort();
		}

		/// <summary>
		/// Invoked by the agent through the duplex callback; re-raises the remote log entry through
		/// the base class so it is logged as if it came from a local driver.
		/// </summary>
		public void EventLogEventHandler(EventLogArgs e)
		{
			TriggerEventLog(e.EventLevel, e.EventText, e.Error);
		}

		/// <summary>
		/// The remote trace event is forwarded with this object as the sender, so listeners see
		/// this driver rather than the agent as the source.
		/// </summary>
		public void TraceEventHandler(TraceEventArgs e)
		{
			TriggerPINPadTraceEvent(this, e);
		}

		#region Actions

		/// <summary>
		/// Unlike every other member, a communication or remote failure is reported as false
		/// instead of an exception, so a faulted channel reads as "not open".
		/// </summary>
		public override bool IsOpen
		{
			get 
			{
				try
				{
					return _remotePinpadObj.IsOpen();
				}
				catch (CommunicationObjectFaultedException)
				{
					return false;
				}
				catch (FaultException<ExceptionDetail>)
				{
					return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Shows the pattern used by every operation below. The shared tags are copied into a
		/// dictionary and sent by reference, and the agent's updated copy is loaded back. If the
		/// call throws, FromMap is skipped and _tagsObj keeps its pre-call values. Exceptions are
		/// converted exactly as in the constructor, but no abort is done, so after a fault the
		/// proxy stays faulted and later calls fail with CommsAgentError until the object is
		/// disposed.
		/// </summary>
		public void Open()
        {
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				_remotePinpadObj.Open(ref tagsMap);
				// Values the agent added or changed in the map are written back into the shared
				// tags object here.
				_tagsObj.FromMap(tagsMap);
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}
		
		/// <summary>
		/// Follows the Open pattern. Closes the device on the agent side; the WCF channel itself
		/// stays open and is shut down only by Dispose.
		/// </summary>
		public void Close()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				_remotePinpadObj.Close(ref tagsMap);
				_tagsObj.FromMap(tagsMap);
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

        /// <summary>
        /// The serial number is returned only after FromMap runs, so callers see tags that already
        /// reflect this call.
        /// </summary>
        public string GetSerialNumber()
        {
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				string serialNumber = _remotePinpadObj.GetSerialNumber(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return serialNumber;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// A false result is the agent's own answer and passes through unchanged; only transport or
		/// remote exceptions become PTxCoreException.
		/// </summary>
		public bool Initialize()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.Initialize(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// The file name and restart flag are sent as given, with no local check; the agent's
		/// result is returned unchanged.
		/// </summary>
		public bool Download(string fileName, bool restartDevice)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.Download(ref tagsMap, fileName, restartDevice);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}
        #endregion

		#region Display & IO Operations

		/// <summary>
		/// Follows the tags round-trip pattern and returns the agent's boolean result.
		/// </summary>
		public bool ClearDisplay()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.ClearDisplay(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// A WCF contract cannot expose two operations under one name without renaming, so the text
		/// overload maps to the remote DisplayText1 and the message-ID overload below maps to
		/// DisplayText2.
		/// </summary>
		public PINPadBase.PINPadEvent DisplayText(string text, bool waitForKey)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.DisplayText1(ref tagsMap, text, waitForKey);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Sends the message ID rather than text, leaving it to the agent to choose what the ID
		/// displays.
		/// </summary>
		public PINPadBase.PINPadEvent DisplayText(Message.PINPadMessageID id, bool waitForKey)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.DisplayText2(ref tagsMap, id, waitForKey);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// The line array is forwarded as is; null or empty arrays are not checked here and go to
		/// the agent as received.
		/// </summary>
		public PINPadBase.PINPadEvent DisplayRawText(string[] textLines, bool waitForKey)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.DisplayRawText(ref tagsMap, textLines, waitForKey);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// The prompt index and form name pass through unchanged, and the agent's PINPadEvent is
		/// returned as the outcome.
		/// </summary>
		public PINPadBase.PINPadEvent DisplaySecurePrompt(int promptIndex, string formName)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.DisplaySecurePrompt(ref tagsMap, promptIndex, formName);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Title and items are forwarded as given; the PINPadEvent returned by the agent is the
		/// caller's only indication of what happened on the device.
		/// </summary>
		public PINPadBase.PINPadEvent DisplayMenu(string title, string[] items)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.DisplayMenu(ref tagsMap, title, items);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// All four arguments, including the local file name, are forwarded unchanged to
		/// DisplayCustomForm on the agent.
		/// </summary>
		public PINPadBase.PINPadEvent DisplayCustomForm(string localFileName, string formName, string[] textLines, bool waitForKey)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.DisplayCustomForm(ref tagsMap, localFileName, formName, textLines, waitForKey);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Follows the tags round-trip pattern and returns the agent's boolean result.
		/// </summary>
		public bool DisplayWelcomeScreen()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.DisplayWelcomeScreen(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Goes through the same proxy and tags round trip as every other operation, so the tags
		/// written back are those returned by this call.
		/// </summary>
		public bool Cancel()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.Cancel(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		#endregion

		#region Pin & Security Operations

		/// <summary>
		/// The three session key strings are forwarded unchanged, and the returned boolean is the
		/// agent's result.
		/// </summary>
		public bool LoadSessionKeys(string macSessionKey, string pinSessionKey, string msgSessionKey)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.LoadSessionKeys(ref tagsMap, macSessionKey, pinSessionKey, msgSessionKey);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// The MAC comes back from the agent as a string; tags are written back before it is
		/// returned.
		/// </summary>
		public string GenerateMac(string macText)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				string result = _remotePinpadObj.GenerateMac(ref tagsMap, macText);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

        /// <summary>
        /// Both the text and the expected MAC are sent to the agent, which decides the boolean
        /// result.
        /// </summary>
        public bool VerifyMac(string macText, string macValue)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.VerifyMac(ref tagsMap, macText, macValue);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}
        
        /// <summary>
        /// Apart from the boolean, the only data this method can return to the caller comes through
        /// the tags map written back by FromMap.
        /// </summary>
        public bool DecryptBalance(string encryptedBalance, string msgSessionKey)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.DecryptBalance(ref tagsMap, encryptedBalance, msgSessionKey);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// As with the other capture calls, any captured values can reach the caller only through
		/// the tags loaded back by FromMap; the return value is just the agent's boolean.
		/// </summary>
		public bool GetManualEntry() 
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.GetManualEntry(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		#endregion

		#region Card Operations

		/// <summary>
		/// Follows the tags round-trip pattern; card data, if any, arrives only through the
		/// returned tags map.
		/// </summary>
		public bool GetSwipe()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.GetSwipe(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Same shape as GetSwipe, calling the agent's GetSwipeOrInsert instead.
		/// </summary>
		public bool GetSwipeOrInsert()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.GetSwipeOrInsert(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// The cardholder's choice is returned as a PINPadEvent produced by the agent.
		/// </summary>
		public PINPadBase.PINPadEvent SelectCreditOrDebit()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.SelectCreditOrDebit(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// The retry flag is forwarded unchanged for the agent to act on.
		/// </summary>
		public PINPadBase.PINPadEvent DoMsrDebit(bool retryAttempt)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.DoMsrDebit(ref tagsMap, retryAttempt);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Follows the tags round-trip pattern; because the map is reloaded after each call, each
		/// EMV step sees the tags written back by the previous one.
		/// </summary>
		public bool EmvStart()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.EmvStart(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Same pattern; the agent's boolean result is returned unchanged.
		/// </summary>
		public bool EmvExecute() 
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.EmvExecute(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Same pattern; the agent's boolean result is returned unchanged.
		/// </summary>
		public bool EmvFinish() 
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.EmvFinish(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Same pattern; a failure to reach the agent surfaces as PTxCoreException rather than as
		/// false.
		/// </summary>
		public bool EmvCancel()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.EmvCancel(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// The text is forwarded unchanged with the tags map, and the agent's boolean result is
		/// returned.
		/// </summary>
		public bool EmvRemoveCard(string text)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.EmvRemoveCard(ref tagsMap, text);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Differs from IsCardInserted below in that it sends and reloads the tags map; the
		/// property queries without tags.
		/// </summary>
		public bool CheckCardInserted() 
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.CheckCardInserted(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}
		
		#endregion

		#region Capability Queries

		/// <summary>
		/// Queries the agent on every read without sending tags, and throws PTxCoreException on
		/// failure, unlike IsOpen, which returns false.
		/// </summary>
		public override bool IsCardInserted
        {
			get
			{
				try
				{
					return _remotePinpadObj.IsCardInserted();
				}
				catch (CommunicationObjectFaultedException)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
				}
				catch (FaultException<ExceptionDetail> fault)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
				}
				catch (Exception ex)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
				}
			}
		}
		
		/// <summary>
		/// Reads the agent's answer each time, so the false set in the constructor is not what this
		/// property returns; communication failures throw.
		/// </summary>
		public override bool IsSignatureCaptureSupported
		{
			get
			{
				try
				{
					return _remotePinpadObj.IsSignatureCaptureSupported();
				}
				catch (CommunicationObjectFaultedException)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
				}
				catch (FaultException<ExceptionDetail> fault)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
				}
				catch (Exception ex)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
				}
			}
		}
		
		/// <summary>
		/// The prompt lines are forwarded unchanged; the PINPadEvent returned by the agent reports
		/// how the capture ended.
		/// </summary>
		public PINPadBase.PINPadEvent GetSignatureCapture(string[] textLines)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.GetSignatureCapture(ref tagsMap, textLines);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Like IsSignatureCaptureSupported, this asks the agent on each read rather than returning
		/// the locally set flag.
		/// </summary>
		public override bool IsPinOperationsSupported
		{
			get
			{
				try
				{
					return _remotePinpadObj.IsPinOperationsSupported();
				}
				catch (CommunicationObjectFaultedException)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
				}
				catch (FaultException<ExceptionDetail> fault)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
				}
				catch (Exception ex)
				{
					throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
				}
			}
		}
		
		#region PIN Operations

		/// <summary>
		/// The prompt type passes through unchanged, and the entry outcome comes back as the
		/// agent's PINPadEvent.
		/// </summary>
		public PINPadBase.PINPadEvent GetOnlinePin(PINPadBase.PinEntryPrompt promptType)
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				PINPadBase.PINPadEvent result = _remotePinpadObj.GetOnlinePin(ref tagsMap, promptType);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}

		/// <summary>
		/// Follows the tags round-trip pattern and returns the agent's boolean result.
		/// </summary>
		public bool EmvVerifyOfflinePin()
		{
			try
			{
				Dictionary<TagsObject.Element, string> tagsMap = _tagsObj.ToMap();
				bool result = _remotePinpadObj.EmvVerifyOfflinePin(ref tagsMap);
				_tagsObj.FromMap(tagsMap);

				return result;
			}
			catch (CommunicationObjectFaultedException)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentError));
			}
			catch (FaultException<ExceptionDetail> fault)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + fault.Message, fault.Detail.Type);
			}
			catch (Exception ex)
			{
				throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CommsAgentException) + ex.Message, ex.GetType().Name);
			}
		}
		#endregion
		#endregion	
	}
}
