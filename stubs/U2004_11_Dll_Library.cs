// Stand-in for U2004_11_Dll_Library, the U2004 ARINC 429 server's own library (a device that no registry
// serves here). It is an in-memory board: what is set, scheduled, started or stopped is kept and read back,
// each word scheduled on a running port comes back as a record of that port once per its rate, nothing else
// is on the bus, and Communicate answers a frame with the same frame (a loopback). The vendor's library
// replaces it on a bench PC.
using System;
using System.Collections.Generic;
using System.Linq;

namespace U2004_11_Dll_Library
{
    public class U2004
    {
        public enum A429Port : byte
        {
            RX_1429_0,
            RX_1429_1,
            RX_1429_2,
            RX_1429_3,
            RX_1429_4,
            RX_1429_5,
            RX_1429_6,
            RX_1429_7,
            TX_1429_0,
            TX_1429_1,
            TX_1429_2,
            TX_1429_3
        }

        /// <summary>
        /// The requests this stand-in serves, by the opcode byte of a frame.
        /// </summary>
        public enum Opcode : byte
        {
            Status = 1,
            PortStart = 2,
            PortStop = 3,
            PortHs = 4,
            PortLs = 5,
            ScheduleTxWords = 6,
            UnScheduleTxWord = 7,
            UpdateTxWord = 8,
            PutIsUniqueSdi = 9
        }

        public class A429Record
        {
            public A429Port Port { get; set; }
            public uint Word { get; set; }
            public uint Ticks { get; set; }
            public DateTimeOffset Time { get; set; }
        }

        public class PortStatus
        {
            public A429Port Port { get; set; }
            public bool IsBufferFull { get; set; }
            public bool IsHighSpeed { get; set; }
            public bool IsRunning { get; set; }
            public bool[] IsUniqueSdi { get; set; }
            /// <summary>
            /// The scheduled transmit words, by label and SDI (the low 10 bits), with their rate in ms.
            /// </summary>
            public Dictionary<uint, ushort> TxRates = new Dictionary<uint, ushort>();
            public Dictionary<uint, uint> TxWords = new Dictionary<uint, uint>();
            // When each scheduled word last came back.
            internal Dictionary<uint, DateTimeOffset> TxSent = new Dictionary<uint, DateTimeOffset>();
        }

        public class UsbPort
        {
            public bool IsOpen { get; private set; }

            public void Open()
            {
                IsOpen = true;
            }

            public void Close()
            {
                IsOpen = false;
            }
        }

        public U2004()
        {
            foreach (A429Port port in Enum.GetValues(typeof(A429Port)))
                Status.Add(new PortStatus() { Port = port, IsHighSpeed = true, IsUniqueSdi = new bool[256] });
        }

        public UsbPort CommPort { get; private set; }
        public int TimeOut { get; set; }
        public bool IsAsync { get; private set; }
        public byte DiscreteInputs { get; set; }
        public byte DiscreteOutputs { get; set; }
        public List<PortStatus> Status = new List<PortStatus>();

        public bool UsbConnect(string com_port_name)
        {
            CommPort = new UsbPort();
            CommPort.Open();
            return true;
        }

        public void AsyncMode(bool is_async)
        {
            IsAsync = is_async;
        }

        private readonly DateTimeOffset made = DateTimeOffset.UtcNow;

        public List<A429Record> AsyncCommunicate()
        {
            List<A429Record> records = new List<A429Record>();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (PortStatus status in Status.Where(pred => pred.IsRunning))
            {
                foreach (KeyValuePair<uint, uint> tx in status.TxWords.ToList())
                {
                    DateTimeOffset sent;
                    if (status.TxSent.TryGetValue(tx.Key, out sent) && (now - sent).TotalMilliseconds < status.TxRates[tx.Key])
                        continue;
                    status.TxSent[tx.Key] = now;
                    // Ticks count the milliseconds since the board was made, from 1.
                    records.Add(new A429Record() { Port = status.Port, Word = tx.Value, Ticks = (uint)(now - made).TotalMilliseconds + 1, Time = now });
                }
            }
            return records;
        }

        public byte[] Communicate(byte[] frame, bool wait_for_reply)
        {
            return (byte[])frame.Clone();
        }

        private PortStatus Of(A429Port port)
        {
            return Status.First(pred => pred.Port == port);
        }

        public void SetDiscrete(uint discrete, int delay_ms)
        {
            DiscreteOutputs |= (byte)(1 << (int)discrete);
        }

        public void ClearDiscrete(uint discrete, int delay_ms)
        {
            DiscreteOutputs &= (byte)~(1 << (int)discrete);
        }

        public void PortStart(A429Port port) { Of(port).IsRunning = true; }
        public void PortStop(A429Port port) { Of(port).IsRunning = false; }
        public void PortHs(A429Port port) { Of(port).IsHighSpeed = true; }
        public void PortLs(A429Port port) { Of(port).IsHighSpeed = false; }

        public void PutIsUniqueSdi(A429Port port, uint word, bool is_unique_sdi)
        {
            Of(port).IsUniqueSdi[word & 0xff] = is_unique_sdi;
        }

        public void ScheduleTxWords(A429Port port, uint word, int offset_ms, ushort rate_ms, bool single_shot)
        {
            Of(port).TxWords[word & 0x3ff] = word;
            Of(port).TxRates[word & 0x3ff] = rate_ms;
        }

        public void UnScheduleTxWord(A429Port port, uint word)
        {
            Of(port).TxWords.Remove(word & 0x3ff);
            Of(port).TxRates.Remove(word & 0x3ff);
        }

        public void UpdateTxWord(A429Port port, uint word)
        {
            if (Of(port).TxWords.ContainsKey(word & 0x3ff))
                Of(port).TxWords[word & 0x3ff] = word;
        }
    }
}
