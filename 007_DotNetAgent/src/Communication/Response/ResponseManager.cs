/*
 * Maps the numeric status codes in a reply to shared response-code objects and gives subclasses
 * the event plumbing for update notifications. Every constructor run calls PopulateResponseCodes,
 * which fills one static dictionary keyed by ResponseCodeType. Its ContainsKey guards make later
 * runs add nothing, so all instances and subclasses read the same entries. Lookups go either by
 * type through the instance GetResponseCode or by number through the static overload, and
 * subclasses implement the abstract parsing methods on top of these lookups. CheckResponseCode
 * classifies a type by a fixed switch and does not consult the table.
 */
namespace DotNetAgent.Communication.Response
{
	using System;
	using System.Collections;
	using System.Collections.Generic;

	using DotNetAgent.BasicTypes;
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.Communication;
    using DotNetAgent.BasicTypes.Protocol;

    public abstract class ResponseManager : IResponseManager
	{
        #region Constructor
        /// <summary>
        /// The table is filled only here, so the static lookup by number finds nothing until at
        /// least one manager has been constructed.
        /// </summary>
        public ResponseManager(ICommunicationProtocol protocol)
        {
            PopulateResponseCodes();
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// Static, so one table serves every instance. The stored objects are handed out directly,
        /// so a property set on a returned code is seen by every later lookup of that code.
        /// </summary>
        static readonly Dictionary<ResponseCodeType, IResponseCode> responseCodes = new Dictionary<ResponseCodeType, IResponseCode>();
        #endregion

        #region IResponseManager implementation
        #region Events
        public abstract event EventHandler<ConfigUpdateEventArgs> ConfigUpdated;
        public virtual event EventHandler<UpdateEventArgs> UpdateCancelled;
        public virtual event EventHandler<UpdateEventArgs> UpdateAvailable;
        #endregion
        #region Protected Virtual Methods
        protected virtual void OnUpdateCancelled(UpdateEventArgs e)
		{
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a null invocation.
            EventHandler<UpdateEventArgs> cancelled = UpdateCancelled;
			if (cancelled != null)
				cancelled(this, e);
		}
        protected virtual void OnUpdateAvailable(UpdateEventArgs e)
		{
            // Same local-copy pattern as OnUpdateCancelled.
            EventHandler<UpdateEventArgs> mAvailable = UpdateAvailable;
			if (mAvailable != null)
				mAvailable(this, e);
		}
        #endregion
        #region Abstract Methods	
        public abstract IResponseCode ConnectionResponse(object responseObj);
        public abstract IResponseCode SendResponse(object responseObj);
        public abstract Hashtable UpdateConfiguration(string response);
        public abstract Hashtable UpdateTransactionSpecificConfiguration(string response);
        #endregion

        #region Static Methods
        private static void PopulateResponseCodes()
		{
            // Each entry is added only if its type is absent, so repeated constructor calls leave
            // the first objects in place. The arguments are the numeric code, its message, the
            // type and a flag; for example, 700 maps to LicenseOk with the flag true.
            if (!responseCodes.ContainsKey(ResponseCodeType.LicenseOk))
                responseCodes.Add(ResponseCodeType.LicenseOk, new ResponseCode(700, "License check successfully completed.", ResponseCodeType.LicenseOk, true));

                if (!responseCodes.ContainsKey(ResponseCodeType.LicenseExpired))
                responseCodes.Add(ResponseCodeType.LicenseExpired, new ResponseCode(701, "License expired. Kindly update license!", ResponseCodeType.LicenseExpired, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.AgentDelete))
                responseCodes.Add(ResponseCodeType.AgentDelete, new ResponseCode(900, "Delete the agent.", ResponseCodeType.AgentDelete, false));

                if (!responseCodes.ContainsKey(ResponseCodeType.AgentInvalid))
                responseCodes.Add(ResponseCodeType.AgentInvalid, new ResponseCode(901, "Invalid Response code. Delete the agent", ResponseCodeType.AgentInvalid, false));

                if (!responseCodes.ContainsKey(ResponseCodeType.UnManageAgent))
                responseCodes.Add(ResponseCodeType.UnManageAgent, new ResponseCode(910, "Agent unmanaged.", ResponseCodeType.UnManageAgent, false));

                if (!responseCodes.ContainsKey(ResponseCodeType.ManageAgent))
                responseCodes.Add(ResponseCodeType.ManageAgent, new ResponseCode(911, "Manage the agent.", ResponseCodeType.ManageAgent, true));

            if (!responseCodes.ContainsKey(ResponseCodeType.ConfigUpdated))
                responseCodes.Add(ResponseCodeType.ConfigUpdated, new ResponseCode(920, "Agent configuration updated.", ResponseCodeType.ConfigUpdated, true));

            if (!responseCodes.ContainsKey(ResponseCodeType.LicenseKeyChanged))
                responseCodes.Add(ResponseCodeType.LicenseKeyChanged, new ResponseCode(921, "License key changed.", ResponseCodeType.LicenseKeyChanged, true));

            // Besides the 600, 700 and 900 groups, the table holds -1 for NotConnected, 0 for
            // Empty, 1 for Normal, 4 for Exception and 999999 for AgentShutdown. Every code is
            // distinct, which the numeric lookup relies on.
            if (!responseCodes.ContainsKey(ResponseCodeType.NotConnected))
                responseCodes.Add(ResponseCodeType.NotConnected, new ResponseCode(-1, "Not connected", ResponseCodeType.NotConnected, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.Normal))
                responseCodes.Add(ResponseCodeType.Normal, new ResponseCode(1, "", ResponseCodeType.Normal, true));


            if (!responseCodes.ContainsKey(ResponseCodeType.Empty))
                responseCodes.Add(ResponseCodeType.Empty, new ResponseCode(0, "", ResponseCodeType.Empty, true));

            if (!responseCodes.ContainsKey(ResponseCodeType.Exception))
                responseCodes.Add(ResponseCodeType.Exception, new ResponseCode(4, "Exception occured in the host.", ResponseCodeType.Exception, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.AgentShutdown))
                responseCodes.Add(ResponseCodeType.AgentShutdown, new ResponseCode(999999, "Agent is shutdown.", ResponseCodeType.AgentShutdown, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.LicenseInstancesExceeded))
                responseCodes.Add(ResponseCodeType.LicenseInstancesExceeded, new ResponseCode(702, "No. of licenses exceeded.",ResponseCodeType.LicenseInstancesExceeded,false));

            if (!responseCodes.ContainsKey(ResponseCodeType.InstanceAddFailed))
                responseCodes.Add(ResponseCodeType.InstanceAddFailed, new ResponseCode(703, "Internal server error occured while evaluating license.", ResponseCodeType.InstanceAddFailed, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.InsufficientCredits))
                responseCodes.Add(ResponseCodeType.InsufficientCredits, new ResponseCode(704, "Insufficient credits in user account!", ResponseCodeType.InsufficientCredits, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.InvalidRequest))
                responseCodes.Add(ResponseCodeType.InvalidRequest, new ResponseCode(600, "Invalid request to exporter!", ResponseCodeType.InvalidRequest, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.ConfigUnavailable))
                responseCodes.Add(ResponseCodeType.ConfigUnavailable, new ResponseCode(601, "Config unavailable from exporter!", ResponseCodeType.ConfigUnavailable, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.TransactionDropped))
                responseCodes.Add(ResponseCodeType.TransactionDropped, new ResponseCode(602, "Transaction dropped!", ResponseCodeType.TransactionDropped, false));

            if (!responseCodes.ContainsKey(ResponseCodeType.TransactionSampled))
                responseCodes.Add(ResponseCodeType.TransactionSampled, new ResponseCode(603, "Transaction sampled!", ResponseCodeType.TransactionSampled, false));
        }

        public IResponseCode GetResponseCode(ResponseCodeType resType)
		{
			// The dictionary indexer throws KeyNotFoundException for a type not added by
			// PopulateResponseCodes. Every type added there is present once any constructor has
			// run.
			return responseCodes[resType];
		}
		public static IResponseCode GetResponseCode(int responseCode)
		{
			// Linear scan over the table that returns the single entry with that numeric code. For
			// a code not in the table, such as 905, or before any manager has been constructed, it
			// returns null.
			IResponseCode resCode = null;
			foreach(IResponseCode rCode in responseCodes.Values){
				if (rCode.Code == responseCode)
				{
					resCode = rCode;
					break;
				}
			}
			return resCode;
		}

        public static bool CheckResponseCode(ResponseCodeType codeType)
        {
            // Defaults to false, so NotConnected and every type without a case return false,
            // including Exception, the 600-range codes, LicenseInstancesExceeded,
            // InstanceAddFailed and InsufficientCredits.
            bool isSuccess = false;
            switch (codeType)
            {
                case ResponseCodeType.NotConnected:
                    break;
                // The result is independent of the flag stored with each code: LicenseExpired,
                // AgentShutdown, AgentDelete, AgentInvalid and UnManageAgent return true here
                // although their table entries pass false.
                case ResponseCodeType.LicenseExpired:
                    isSuccess = true;
                    break;	
                case ResponseCodeType.AgentShutdown:
                    isSuccess = true;
                    break;
                case ResponseCodeType.AgentDelete:
                case ResponseCodeType.AgentInvalid:
                    isSuccess = true;
                    break;				
                case ResponseCodeType.UnManageAgent:
                    isSuccess = true;
                    break;
                case ResponseCodeType.ManageAgent:
                    isSuccess = true;
                    break;				
                case ResponseCodeType.LicenseOk:
                    isSuccess = true;
                    break;
                case ResponseCodeType.ConfigUpdated:
                case ResponseCodeType.LicenseKeyChanged:
                    isSuccess = true;
                    break;			
                case ResponseCodeType.Normal:
                    isSuccess = true;
                    break;
                case ResponseCodeType.Empty:
                    isSuccess = true;
                    break;
            }
            return isSuccess;
        }
        #endregion
        #endregion
    }
}
