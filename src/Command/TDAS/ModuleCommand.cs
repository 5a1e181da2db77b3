using System;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// A TDAS command addressed to one module of the rack: the module index travels as the
    /// request's device id (0 to 255).
    /// </summary>
    public abstract class ModuleCommand : CommandBase
    {
        protected ModuleCommand(ICommunication sock, Codes code, int timeoutMillisec) : base(sock, (ushort)code, timeoutMillisec)
        {
        }

        /// <summary>
        /// The module of the rack the command goes to.
        /// </summary>
        public int ModuleIndex
        {
            get { return command.DeviceID; }
            set
            {
                if (value < byte.MinValue || value > byte.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(ModuleIndex), value, "A rack module index is 0 to 255.");
                }
                command.DeviceID = (byte)value;
            }
        }

        /// <summary>
        /// Writes a channel index as the i16 it travels as.
        /// </summary>
        protected static void WriteChannel(BinaryWriter writer, int channelIndex)
        {
            if (channelIndex < short.MinValue || channelIndex > short.MaxValue)
            {
                throw new ArgumentOutOfRangeException("ChannelIndex", channelIndex, "A channel index travels as a 16-bit value.");
            }
            writer.Write((short)channelIndex);
        }

        /// <summary>
        /// Reads an optional value: u8 present flag, then f64 (sent whatever the flag).
        /// </summary>
        protected static double? ReadOptionalDouble(BinaryReader reader)
        {
            bool present = reader.ReadBoolean();
            double value = reader.ReadDouble();
            return present ? value : (double?)null;
        }
    }
}
