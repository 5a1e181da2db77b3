using System;
using System.IO;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// A command sent to one recorder: each command sets its code and parameters, sends the
    /// request with SyncExecute and reads its properties from the response.
    /// </summary>
    public abstract class CommandBase
    {
        /// <summary>
        /// How long a command waits for its response unless it is given another time.
        /// </summary>
        public const int DefaultTimeoutMillisec = 5000;

        protected ICommunication recorder;
        protected CommandPacketBase command = new CommandPacketBase();
        protected ResponsePacket response;
        protected int timeoutMillisec;

        protected CommandBase(ICommunication sock, ushort code, int timeoutMillisec)
        {
            recorder = sock;
            command.Code = code;
            this.timeoutMillisec = timeoutMillisec;
        }

        /// <summary>
        /// Whether the exchange is written to the log.
        /// </summary>
        public bool LogCommands { get; set; } = true;

        /// <summary>
        /// Writes the request's parameter bytes.
        /// </summary>
        protected virtual void WriteParameters(BinaryWriter writer)
        {
        }

        /// <summary>
        /// Reads a successful response into the command's properties.
        /// </summary>
        protected virtual CommandReceiveAction WholePackage()
        {
            return CommandReceiveAction.Done;
        }

        /// <summary>
        /// Runs after WholePackage, to report what was read.
        /// </summary>
        protected virtual CommandReceiveAction WholePackagePost()
        {
            return CommandReceiveAction.Done;
        }

        /// <summary>
        /// Sends the request and waits for the response; throws CommandException when none
        /// comes, the link is lost or the recorder answers with a failure status.
        /// </summary>
        public void SyncExecute()
        {
            Transmit();
            if (response.Status != CommandPacketBase.CommandStatus.Success)
            {
                CommandErrorReason reason = response.Status == CommandPacketBase.CommandStatus.UnknownAttribute ? CommandErrorReason.UnknownAttribute
                    : response.Status == CommandPacketBase.CommandStatus.NoSlices ? CommandErrorReason.NoSlices : CommandErrorReason.ErrorOccurred;
                CommandException failure = new CommandException(reason, GetType().Name + " failed on " + recorder.SerialNumber + ": " + CommandPacketBase.StatusLabels[(int)response.Status]);
                failure.Data["Status"] = response.Status;
                throw failure;
            }
            WholePackage();
            WholePackagePost();
        }

        /// <summary>
        /// Sends the request and keeps the response, whatever its status.
        /// </summary>
        protected void Transmit()
        {
            MemoryStream parameters = new MemoryStream();
            WriteParameters(new BinaryWriter(parameters));
            command.Parameter = parameters.ToArray();
            if (LogCommands)
            {
                APILogger.Log(GetType().Name, recorder.SerialNumber);
            }
            try
            {
                response = recorder.Transact(command, timeoutMillisec);
            }
            catch (NotConnectedException ex)
            {
                throw new CommandException(CommandErrorReason.Disconnected, ex.Message);
            }
            catch (IOException ex)
            {
                throw new CommandException(CommandErrorReason.Disconnected, ex.Message);
            }
            if (response == null)
            {
                throw new CommandException(CommandErrorReason.NoResponse, GetType().Name + ": no response from " + recorder.SerialNumber + " within " + timeoutMillisec + " ms");
            }
        }

        /// <summary>
        /// A reader over the response's parameter bytes.
        /// </summary>
        protected BinaryReader ResponseReader()
        {
            return new BinaryReader(new MemoryStream(response.Parameter));
        }
    }
}
