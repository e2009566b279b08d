// Stand-in for S7.Net.Plc of the S7.Net library and for the S7 PLC behind it. The PLC memory is
// one plain text file per area in the folder named by the environment variable
// S7_STANDIN_MEMORY_DIR: DB<number>.txt for a data block, Input.txt, Output.txt and Memory.txt
// for the other areas. A file holds hex bytes (e.g. "01 FF 3A") separated by blanks or line
// breaks; '#' starts a comment up to the end of the line. The file is read on every read, so
// edits show up on the next poll.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace S7.Net
{
    /// <summary>
    /// Raised when the PLC cannot be reached or refuses a read.
    /// </summary>
    public class PlcException : Exception
    {
        public PlcException(string message) : base(message)
        {
        }
    }

    public class Plc
    {
        public const string MemoryDirectoryVariable = "S7_STANDIN_MEMORY_DIR";

        public Plc(CpuType cpu, string ip, short rack, short slot)
        {
            CPU = cpu;
            IP = ip;
            Rack = rack;
            Slot = slot;
        }

        public CpuType CPU { get; }

        public string IP { get; }

        public short Rack { get; }

        public short Slot { get; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Connects; only an address of this machine (loopback or one of its interfaces) answers.
        /// </summary>
        public void Open()
        {
            if (!IsOnThisMachine(IP))
            {
                throw new PlcException($"No PLC answers at '{IP}'.");
            }

            if (!Directory.Exists(Environment.GetEnvironmentVariable(MemoryDirectoryVariable)))
            {
                throw new PlcException($"The PLC memory folder is missing; set {MemoryDirectoryVariable} to it.");
            }

            IsConnected = true;
        }

        public void Close()
        {
            IsConnected = false;
        }

        /// <summary>
        /// Reads count bytes from the area (and data block db) starting at byte startByteAdr.
        /// </summary>
        public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
        {
            if (!IsConnected)
            {
                throw new PlcException("Not connected.");
            }

            var name = dataType == DataType.DataBlock ? $"DB{db}" : dataType.ToString();
            var file = Path.Combine(Environment.GetEnvironmentVariable(MemoryDirectoryVariable) ?? string.Empty, name + ".txt");
            if (!File.Exists(file))
            {
                throw new PlcException($"{name} does not exist in the PLC (no file {file}).");
            }

            var memory = File.ReadAllLines(file)
                .SelectMany(line => line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Select(text => byte.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
            if (startByteAdr < 0 || count < 0 || startByteAdr + count > memory.Length)
            {
                throw new PlcException($"Address out of range: {name} has {memory.Length} bytes, read of {count} bytes at {startByteAdr}.");
            }

            return memory.Skip(startByteAdr).Take(count).ToArray();
        }

        private static bool IsOnThisMachine(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(address);
            }
            catch (Exception)
            {
                return false;
            }

            var own = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .ToList();
            return addresses.Any(a => IPAddress.IsLoopback(a) || own.Contains(a));
        }
    }
}
