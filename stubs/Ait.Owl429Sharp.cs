// Stand-in for Ait.Owl429Sharp, the AIT ARINC 429 board SDK (a device library that no registry serves here).
// The local factory lists no boards; a board keeps the configuration it is given, and a monitor reads back
// no words. The vendor's Ait.Owl429Sharp.dll replaces it on a bench PC.
using System;
using System.Collections.Generic;
using Ait.Owl429Sharp.Enums;

namespace Ait.Owl429Sharp.Enums
{
    public enum ChannelDirection
    {
        RX,
        TX
    }

    public enum ChannelSpeed
    {
        HighSpeed,
        LowSpeed
    }
}

namespace Ait.Owl429Sharp
{
    public class BoardFactory : IDisposable
    {
        private readonly List<ulong> serialNumbers = new List<ulong>();

        public static BoardFactory Local()
        {
            return new BoardFactory();
        }

        public IEnumerable<ulong> SerialNumbers
        {
            get { return serialNumbers; }
        }

        public IBoard CreateBoard(ulong serialNumber)
        {
            return new Board(serialNumber);
        }

        public void Dispose()
        {
        }
    }

    public interface IBoard : IDisposable
    {
        BoardConfig Config { get; }
        void Reset(BoardConfig config);
        IRxChronMonChannel ConfigureChannel(byte channel, RxChronMonConfig config);
    }

    public class BoardConfig
    {
        private readonly Dictionary<byte, ChannelDirection> directions = new Dictionary<byte, ChannelDirection>();

        public void SetChannelDirection(byte channel, ChannelDirection direction)
        {
            directions[channel] = direction;
        }

        public object Clone()
        {
            BoardConfig copy = new BoardConfig();
            foreach (var pair in directions)
                copy.directions[pair.Key] = pair.Value;
            return copy;
        }
    }

    public class RxChronMonConfig
    {
        public ChannelSpeed ChannelSpeed { get; set; }
    }

    public interface IRxChronMonChannel
    {
        void Start();
        void Stop();
        void Read(ReadBuffer buffer);
    }

    public class TimeTag
    {
        public uint Hour { get; set; }
        public uint Minute { get; set; }
        public uint Second { get; set; }
        public uint MicroSecond { get; set; }
    }

    public interface IBufferEntry
    {
        TimeTag TimeTag { get; }
        uint ArincDataWord { get; }
    }

    public class ReadBuffer
    {
        internal readonly List<IBufferEntry> Entries = new List<IBufferEntry>();

        public uint Size
        {
            get { return (uint)Entries.Count; }
        }

        public IBufferEntry GetEntry(uint index)
        {
            return Entries[(int)index];
        }
    }

    internal class Board : IBoard
    {
        public Board(ulong serialNumber)
        {
            SerialNumber = serialNumber;
            Config = new BoardConfig();
        }

        public ulong SerialNumber { get; private set; }
        public BoardConfig Config { get; private set; }

        public void Reset(BoardConfig config)
        {
            Config = config;
        }

        public IRxChronMonChannel ConfigureChannel(byte channel, RxChronMonConfig config)
        {
            return new RxChronMonChannel(channel, config);
        }

        public void Dispose()
        {
        }
    }

    internal class RxChronMonChannel : IRxChronMonChannel
    {
        public RxChronMonChannel(byte channel, RxChronMonConfig config)
        {
            Channel = channel;
            Config = config;
        }

        public byte Channel { get; private set; }
        public RxChronMonConfig Config { get; private set; }
        public bool IsRunning { get; private set; }

        public void Start()
        {
            IsRunning = true;
        }

        public void Stop()
        {
            IsRunning = false;
        }

        public void Read(ReadBuffer buffer)
        {
            // no bus is attached, so there is never a word to hand back
            buffer.Entries.Clear();
        }
    }
}
