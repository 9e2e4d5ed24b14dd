// Stand-in for U1713_11_Dll_Library, the U1713-11 stimulation board's own library (a device that no
// registry serves here). It is an in-memory board: every Set, Schedule, Start, Stop, speed, Configure and
// Update call is kept where the matching readback member returns it, each A429 word scheduled on a running
// port comes back as a record of that port once per its rate, a running UART port gives back the payload it
// transmits, nothing else is on the lines, its discrete outputs can sense, and Communicate answers a frame
// with the same frame (a loopback). The vendor's library replaces it on a bench PC.
using System;
using System.Collections.Generic;
using System.Linq;

namespace U1713_11_Dll_Library
{
    public class U1713_11
    {
        public enum Port : byte
        {
            A429_RX_0_STIM = 0,
            A429_RX_1_STIM,
            A429_RX_2_STIM,
            A429_RX_3_STIM,
            A429_TX_0_STIM,
            A429_TX_1_STIM,
            A429_RX_0_BASE,
            A429_RX_1_BASE,
            A429_RX_2_BASE,
            A429_RX_3_BASE,
            A429_RX_4_BASE,
            A429_RX_5_BASE,

            SIGNAL_IN_0_STIM = 50, SIGNAL_IN_1_STIM, SIGNAL_IN_2_STIM, SIGNAL_IN_3_STIM, SIGNAL_IN_4_STIM,
            SIGNAL_IN_5_STIM, SIGNAL_IN_6_STIM, SIGNAL_IN_7_STIM, SIGNAL_IN_8_STIM, SIGNAL_IN_9_STIM,
            SIGNAL_IN_10_STIM, SIGNAL_IN_11_STIM, SIGNAL_IN_12_STIM, SIGNAL_IN_13_STIM, SIGNAL_IN_14_STIM,
            SIGNAL_IN_15_STIM, SIGNAL_IN_16_STIM, SIGNAL_IN_17_STIM, SIGNAL_IN_18_STIM, SIGNAL_IN_19_STIM,
            SIGNAL_IN_20_STIM, SIGNAL_IN_21_STIM, SIGNAL_IN_22_STIM, SIGNAL_IN_23_STIM,

            DISC_OUT_0_STIM = 80, DISC_OUT_1_STIM, DISC_OUT_2_STIM, DISC_OUT_3_STIM, DISC_OUT_4_STIM,
            DISC_OUT_5_STIM, DISC_OUT_6_STIM, DISC_OUT_7_STIM, DISC_OUT_8_STIM, DISC_OUT_9_STIM,
            DISC_OUT_10_STIM, DISC_OUT_11_STIM, DISC_OUT_12_STIM, DISC_OUT_13_STIM, DISC_OUT_14_STIM,
            DISC_OUT_15_STIM, DISC_OUT_16_STIM, DISC_OUT_17_STIM, DISC_OUT_18_STIM, DISC_OUT_19_STIM,
            DISC_OUT_20_STIM, DISC_OUT_21_STIM, DISC_OUT_22_STIM, DISC_OUT_23_STIM, DISC_OUT_24_STIM,
            DISC_OUT_25_STIM, DISC_OUT_26_STIM, DISC_OUT_27_STIM, DISC_OUT_28_STIM, DISC_OUT_29_STIM,
            DISC_OUT_30_STIM, DISC_OUT_31_STIM,

            PASS_THRU_0_STIM = 120, PASS_THRU_1_STIM, PASS_THRU_2_STIM, PASS_THRU_3_STIM,
            PASS_THRU_4_STIM, PASS_THRU_5_STIM, PASS_THRU_6_STIM, PASS_THRU_7_STIM,

            ANALOG_IN_0_STIM = 130, ANALOG_IN_1_STIM, ANALOG_IN_2_STIM, ANALOG_IN_3_STIM,

            V_DISC_OUT_0_STIM = 140, V_DISC_OUT_1_STIM,

            UART_0_STIM = 150, UART_1_STIM, UART_2_STIM, UART_3_STIM
        }

        /// <summary>
        /// The requests this stand-in serves, by the opcode byte of a frame.
        /// </summary>
        public enum Opcode : byte
        {
            A429_PortStatus = 1,
            A429_PortStart = 2,
            A429_PortStop = 3,
            A429_PortHs = 4,
            A429_PortLs = 5,
            A429_ScheduleTxWords = 6,
            A429_UnScheduleTxWord = 7,
            A429_UpdateTxWord = 8,
            SIGNAL_IN_STIM_Set = 9,
            GND_DISC_OUT_STIM_Set = 10,
            PASS_THRU_STIM_Set = 11,
            ANALOG_IN_STIM_Set = 12,
            UART_STIM_Configure = 13,
            UART_STIM_Update = 14,
            UART_STIM_Start = 15,
            UART_STIM_Stop = 16
        }

        public class A429
        {
            public class Record
            {
                public Port PortId { get; set; }
                public uint Word { get; set; }
                public uint Ticks { get; set; }
                public DateTimeOffset Time { get; set; }
            }

            public class PortStatus
            {
                public Port PortId { get; set; }
                public bool IsBufferFull { get; set; }
                public bool IsHighSpeed { get; set; }
                public bool IsRunning { get; set; }
                public bool[] IsUniqueSdi = new bool[256];
                /// <summary>
                /// The scheduled transmit words, by label and SDI (the low 10 bits), with their rate in ms.
                /// </summary>
                public Dictionary<uint, uint> TxWords = new Dictionary<uint, uint>();
                public Dictionary<uint, ushort> TxRates = new Dictionary<uint, ushort>();
                // When each scheduled word last came back.
                internal Dictionary<uint, DateTimeOffset> TxSent = new Dictionary<uint, DateTimeOffset>();
            }
        }

        public class SIGNAL_IN_STIM
        {
            public enum Mode
            {
                Undefined,
                GND_OPEN_STIM,
                V_OPEN_STIM,
                FREQUENCY_STIM,
                VOLTAGE_STIM
            }

            public Mode PortMode { get; set; }
            public double Value { get; set; }
        }

        public class DISC_OUT_STIM
        {
            public bool Is_SENSE_Capable { get; set; }
            public bool Is_SENSE_STIM { get; set; }
            public bool Value { get; set; }
            public int DelayMs { get; set; }
        }

        public class UART_STIM
        {
            public enum Mode
            {
                Normal,
                RealWord
            }

            public enum DataWidth
            {
                Seven,
                Eight,
                Nine
            }

            public enum Parity
            {
                None,
                Odd,
                Even
            }

            public enum StopBits
            {
                Half,
                One,
                Three_Halfs,
                Two
            }

            /// <summary>
            /// What one UART port of the board holds.
            /// </summary>
            public class Hardware
            {
                public class Buffer
                {
                    public bool IsRx { get; set; }
                    public List<byte> Frame { get; set; }
                    public DateTimeOffset Time { get; set; }
                }

                public bool IsRun { get; set; }
                public Mode Mode { get; set; }
                public int Baud { get; set; }
                public DataWidth DataWidth { get; set; }
                public Parity Parity { get; set; }
                public StopBits StopBits { get; set; }
                public int IdleGap { get; set; }
                public int RxLength { get; set; }
                public byte[] TxPayload { get; set; }
                public bool IsSingleShot { get; set; }
                public float Rate { get; set; }
            }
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

        public U1713_11()
        {
            for (Port port = Port.A429_RX_0_STIM; port <= Port.A429_RX_5_BASE; port++)
                A429_PortStatuses.Add(new A429.PortStatus() { PortId = port, IsHighSpeed = true });
            for (int i = 0; i < SIGNAL_IN_STIM_X.Length; i++)
                SIGNAL_IN_STIM_X[i] = new SIGNAL_IN_STIM() { PortMode = SIGNAL_IN_STIM.Mode.GND_OPEN_STIM };
            for (int i = 0; i < GND_DISC_OUT_STIM_X.Length; i++)
                GND_DISC_OUT_STIM_X[i] = new DISC_OUT_STIM() { Is_SENSE_Capable = true };
            for (int i = 0; i < PASS_THRU_STIM_X.Length; i++)
                PASS_THRU_STIM_X[i] = new DISC_OUT_STIM();
            for (int i = 0; i < UART_STIM_Ports.Length; i++)
                UART_STIM_Ports[i] = new UART_STIM.Hardware();
        }

        public UsbPort CommPort { get; private set; }
        public int TimeOut { get; set; }
        public bool IsAsync { get; private set; }
        public List<A429.PortStatus> A429_PortStatuses = new List<A429.PortStatus>();
        public SIGNAL_IN_STIM[] SIGNAL_IN_STIM_X = new SIGNAL_IN_STIM[24];
        public DISC_OUT_STIM[] GND_DISC_OUT_STIM_X = new DISC_OUT_STIM[32];
        public DISC_OUT_STIM[] PASS_THRU_STIM_X = new DISC_OUT_STIM[8];
        public double[] ANALOG_IN_STIM_X = new double[4];
        public double[] V_DISC_OUT_STIM_X = new double[2];
        public UART_STIM.Hardware[] UART_STIM_Ports = new UART_STIM.Hardware[4];

        public bool UsbConnect(string com_port_name)
        {
            CommPort = new UsbPort();
            CommPort.Open();
            return true;
        }

        public void AsyncMode(bool is_async, int interval_ms)
        {
            IsAsync = is_async;
        }

        public byte[] Communicate(byte[] frame, bool wait_for_reply)
        {
            return (byte[])frame.Clone();
        }

        private readonly DateTimeOffset made = DateTimeOffset.UtcNow;

        public List<A429.Record> A429_AsyncCommunicate()
        {
            List<A429.Record> records = new List<A429.Record>();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (A429.PortStatus status in A429_PortStatuses.Where(pred => pred.IsRunning))
            {
                foreach (KeyValuePair<uint, uint> tx in status.TxWords.ToList())
                {
                    DateTimeOffset sent;
                    if (status.TxSent.TryGetValue(tx.Key, out sent) && (now - sent).TotalMilliseconds < status.TxRates[tx.Key])
                        continue;
                    status.TxSent[tx.Key] = now;
                    // Ticks count the milliseconds since the board was made, from 1.
                    records.Add(new A429.Record() { PortId = status.PortId, Word = tx.Value, Ticks = (uint)(now - made).TotalMilliseconds + 1, Time = now });
                }
            }
            return records;
        }

        public List<UART_STIM.Hardware.Buffer> UART_STIM_AsyncCommunicate(Port port, bool is_rx)
        {
            List<UART_STIM.Hardware.Buffer> buffers = new List<UART_STIM.Hardware.Buffer>();
            UART_STIM.Hardware uart = UART_STIM_Ports[port - Port.UART_0_STIM];
            // Nothing else is on the lines, so only what the port transmits comes back.
            if (!is_rx && uart.IsRun && uart.TxPayload != null)
                buffers.Add(new UART_STIM.Hardware.Buffer() { IsRx = false, Frame = new List<byte>(uart.TxPayload), Time = DateTimeOffset.UtcNow });
            return buffers;
        }

        private A429.PortStatus A429_Of(Port port)
        {
            return A429_PortStatuses.First(pred => pred.PortId == port);
        }

        public void A429_PortStart(Port port) { A429_Of(port).IsRunning = true; }
        public void A429_PortStop(Port port) { A429_Of(port).IsRunning = false; }
        public void A429_PortHs(Port port) { A429_Of(port).IsHighSpeed = true; }
        public void A429_PortLs(Port port) { A429_Of(port).IsHighSpeed = false; }

        public void A429_PutIsUniqueSdi(Port port, uint word, bool is_unique_sdi)
        {
            A429_Of(port).IsUniqueSdi[word & 0xff] = is_unique_sdi;
        }

        public void A429_ScheduleTxWords(Port port, uint word, int offset_ms, ushort rate_ms, bool single_shot)
        {
            A429_Of(port).TxWords[word & 0x3ff] = word;
            A429_Of(port).TxRates[word & 0x3ff] = rate_ms;
        }

        public void A429_UnScheduleTxWord(Port port, uint word)
        {
            A429_Of(port).TxWords.Remove(word & 0x3ff);
            A429_Of(port).TxRates.Remove(word & 0x3ff);
        }

        public void A429_UpdateTxWord(Port port, uint word)
        {
            if (A429_Of(port).TxWords.ContainsKey(word & 0x3ff))
                A429_Of(port).TxWords[word & 0x3ff] = word;
        }

        public void SIGNAL_IN_STIM_Set(Port port, SIGNAL_IN_STIM.Mode mode, double value)
        {
            SIGNAL_IN_STIM_X[port - Port.SIGNAL_IN_0_STIM].PortMode = mode;
            SIGNAL_IN_STIM_X[port - Port.SIGNAL_IN_0_STIM].Value = value;
        }

        public void GND_DISC_OUT_STIM_Set(Port port, bool is_sense, bool value, int delay_ms)
        {
            DISC_OUT_STIM stim = GND_DISC_OUT_STIM_X[port - Port.DISC_OUT_0_STIM];
            stim.Is_SENSE_STIM = is_sense && stim.Is_SENSE_Capable;
            stim.Value = value;
            stim.DelayMs = delay_ms;
        }

        public void PASS_THRU_STIM_Set(Port port, bool is_sense, bool value, int delay_ms)
        {
            DISC_OUT_STIM stim = PASS_THRU_STIM_X[port - Port.PASS_THRU_0_STIM];
            stim.Is_SENSE_STIM = is_sense;
            stim.Value = value;
            stim.DelayMs = delay_ms;
        }

        public void ANALOG_IN_STIM_Set(Port port, double value)
        {
            ANALOG_IN_STIM_X[port - Port.ANALOG_IN_0_STIM] = value;
        }

        public void UART_STIM_Configure(Port port, UART_STIM.Mode mode, int baud, UART_STIM.DataWidth data_width,
            UART_STIM.Parity parity, UART_STIM.StopBits stop_bits, int idle_gap, int rx_length)
        {
            UART_STIM.Hardware uart = UART_STIM_Ports[port - Port.UART_0_STIM];
            uart.Mode = mode;
            uart.Baud = baud;
            uart.DataWidth = data_width;
            uart.Parity = parity;
            uart.StopBits = stop_bits;
            uart.IdleGap = idle_gap;
            uart.RxLength = rx_length;
        }

        public void UART_STIM_Update(Port port, byte[] payload, bool is_single_shot, float rate)
        {
            UART_STIM.Hardware uart = UART_STIM_Ports[port - Port.UART_0_STIM];
            uart.TxPayload = payload;
            uart.IsSingleShot = is_single_shot;
            uart.Rate = rate;
        }

        public void UART_STIM_Start(Port port) { UART_STIM_Ports[port - Port.UART_0_STIM].IsRun = true; }
        public void UART_STIM_Stop(Port port) { UART_STIM_Ports[port - Port.UART_0_STIM].IsRun = false; }
    }
}
