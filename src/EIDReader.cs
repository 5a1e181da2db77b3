/*
 * Reads electronic sensor IDs from a device in one of two ways. A SLICE one-wire query works by
 * stack channel and ID type and hex-encodes the raw IDs into strings; a TDAS read works by module
 * index. Each public RetriveEIDs overload calls its private reader up to three times and returns
 * null when no attempt produces IDs. The channel overload retries whenever any ID fails IsValid.
 * The module overload returns the first non-empty result even if an ID is invalid, logging only
 * the first invalid one.
 */
using RALMEDEX.DASLib.Command.SLICE;
using System;
using System.Collections.Generic;
using System.Linq;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.Utilities;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
	public class EIDReader
	{ 

        /// <summary>
        /// Exceptions from the query are logged and turned into null, so the retry loop treats them
        /// as an empty attempt; getting no IDs also gives null rather than an empty array.
        /// </summary>
        private static EID[] Retrive_EIDs(ICommunication comm, byte DASChannelNumber, int idType)
		{
            var retList = new List<EID>();
            
            try
            {
                var command = new Command.SLICE.QueryOneWireID(comm);
                command.StackChannel = DASChannelNumber;
                command.IdType = (QueryOneWireID.IdTypes)idType;

                command.SyncExecute();

                if (command.IDs.Count > 0)
                {
                    for (int index = 0; index < command.IDs.Count; index++)
                    {
                        retList.Add(new EID(HexEncoding.ToString(command.IDs[index])));
                    }
                    return retList.ToArray();
                }
            }
            catch(Exception ex)
            {
                APILogger.Log("Failed to retrieve ids", comm.SerialNumber, ex);
            }
            
			return null;
		}

        /// <summary>
        /// Unlike the channel reader this has no catch, so an exception from ReadSensorIDs leaves
        /// RetriveEIDs at once without further attempts.
        /// </summary>
        private static EID[] Retrive_EIDs(ICommunication comm, int moduleIndex)
        {
            List<EID> retList = new List<EID>();
            var command = new Command.TDAS.ReadSensorIDs(comm);
            command.ModuleIndex = moduleIndex;
            command.SyncExecute();
            if (command.IDs.Count > 0)
            {
                foreach (string id in command.IDs)
                {
                    retList.Add(new EID(id));
                }
                return retList.ToArray();
            }
            return null;
        }

		/// <summary>
		/// Retrieve modules supports intra deployment and support level trigger shorting
		/// Retry 3 times if the message fails to return the EID information
		/// </summary>
		/// <param name="comm"></param>
		/// <param name="DASChannelNumber"></param>
		/// <param name="idType"></param>
		/// <returns></returns>
        public static EID[] RetriveEIDs(ICommunication comm, byte DASChannelNumber, int idType)
        {

            for (int attempt = 0; attempt < 3; attempt++)
            {
                EID[] ids = Retrive_EIDs(comm, DASChannelNumber, idType);

                if (null != ids && 0 != ids.Length)
                {
                    bool bValid = true;

                    // The first invalid ID is logged and ends the scan; the whole attempt is then
                    // discarded and repeated.
                    foreach (EID id in ids)
                    {
                        if (!id.IsValid())
                        {
                            bValid = false;

                            string dasDescription = "<unknown>";

                            // The device description falls back to <unknown> when comm is not an
                            // IDASCommunication.
                            if (comm is IDASCommunication)
                            {
                                dasDescription = (comm as IDASCommunication).ToString();
                            }

                            APILogger.LogString(string.Format("EIDReader.RetriveEIDs: Retry for {0} on channel {1}, ID({2})",
                                dasDescription, DASChannelNumber, id.ID));
                            break;
                        }
                    }

                    if(bValid)
                    {
                        return ids;
                    }
                }
            }

            return null;
        }

        public static EID[] RetriveEIDs(ICommunication comm, int moduleIndex)
        {

            for (int attempt = 0; attempt < 3; attempt++)
            {
                EID[] ids = Retrive_EIDs(comm, moduleIndex);

                if (null != ids && 0 != ids.Length)
                {
                    for (int index = 0; index < ids.Length; index++)
                    {
                        if (!ids[index].IsValid())
                        {
                            string dasDescription = "<unknown>";

                            if (comm is IDASCommunication)
                            {
                                dasDescription = (comm as IDASCommunication).ToString();
                            }

                            APILogger.LogString(string.Format("EIDReader.RetreiveEIDS: ID invalid for {0} on module {1}, ID({2})",
                                dasDescription, moduleIndex, ids[index].ID));
                            break;
                        }
                    }

                    // Returned even when an ID was invalid; invalid IDs are only logged here.
                    return ids;
                }
            }
            return null;
        }
	}
}
