// Stand-in for the NModbus library (not served by any registry here): a Modbus TCP master with only
// the members that src/ calls, written from those callers. It speaks real Modbus TCP (MBAP header,
// function codes 3, 5 and 6) over the TcpClient it is given.
using System.Net.Sockets;

namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
    }

    public interface IModbusFactory
    {
        IModbusMaster CreateMaster(TcpClient client);
    }

    public class ModbusFactory : IModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client) => new ModbusTcpMaster(client);
    }

    internal class ModbusTcpMaster : IModbusMaster
    {
        private readonly TcpClient _client;
        private readonly object _lock = new object();
        private ushort _transactionId;

        public ModbusTcpMaster(TcpClient client)
        {
            _client = client;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            // NModbus rejects more than 125 registers in one read with an ArgumentException before
            // sending anything; this stub has no check on numberOfPoints.
            byte[] pdu = Request(slaveAddress, 3, startAddress, numberOfPoints);
            if (pdu.Length < 2 || pdu[1] != numberOfPoints * 2 || pdu.Length != 2 + pdu[1])
                throw new InvalidOperationException("Resposta Modbus com tamanho inesperado");
            var registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)(pdu[2 + 2 * i] << 8 | pdu[3 + 2 * i]);
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Request(slaveAddress, 6, registerAddress, value);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            Request(slaveAddress, 5, coilAddress, value ? (ushort)0xFF00 : (ushort)0x0000);
        }

        // Sends one request of the form function, address, value and returns the response PDU.
        private byte[] Request(byte unit, byte function, ushort address, ushort value)
        {
            lock (_lock)
            {
                byte[] pdu;
                try
                {
                    NetworkStream stream = _client.GetStream();
                    ushort id = ++_transactionId;
                    byte[] frame =
                    {
                        (byte)(id >> 8), (byte)id, 0, 0, 0, 6, unit, function,
                        (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value
                    };
                    stream.Write(frame, 0, frame.Length);

                    byte[] header = new byte[7];
                    stream.ReadExactly(header);
                    int length = header[4] << 8 | header[5];
                    if ((header[0] << 8 | header[1]) != id || header[6] != unit || length < 2)
                        throw new IOException("Resposta Modbus não corresponde à requisição");
                    pdu = new byte[length - 1];
                    stream.ReadExactly(pdu);
                }
                catch (IOException)
                {
                    // A broken or out-of-step link can't be used again: it is closed, so the
                    // client reads as disconnected.
                    _client.Close();
                    throw;
                }
                // An exception reply throws InvalidOperationException here, while NModbus throws
                // its SlaveException carrying the exception code.
                if (pdu[0] == (function | 0x80))
                    throw new InvalidOperationException("Exceção Modbus " + pdu[1] + " na função " + function);
                if (pdu[0] != function)
                    throw new InvalidOperationException("Função Modbus inesperada na resposta");
                return pdu;
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace NModbus.Utility
{
    public static class ModbusUtility
    {
        public static float GetSingle(ushort highOrderValue, ushort lowOrderValue)
        {
            return BitConverter.Int32BitsToSingle(highOrderValue << 16 | lowOrderValue);
        }
    }
}
