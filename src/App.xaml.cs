/*
 * Holds the application-wide state: the connected S2309_Interface list, a DefaultInterface, the
 * shared memory, the TCP processor and the parameters control. Every other file reaches this state
 * through the static App.S2309 accessor. The four wkn methods share one lookup: the string is
 * split on ':', its first part picks a top-level entry of AppSharedMemory.MemoryParameters flagged
 * IsWellKnownName, and an optional second part picks a child from that entry's Memory.Parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public List<S2309_Interface> Interfaces = new List<S2309_Interface>();
        public S2309_Interface DefaultInterface = new S2309_Interface();
        public SharedMemory AppSharedMemory = new SharedMemory();
        public TcpIpProcessor Tcp = new TcpIpProcessor();
        public ParametersUserControl Parameters = new ParametersUserControl();

        /// <summary>
        /// Casts Application.Current, so this only works while this App is the running application.
        /// </summary>
        public static App S2309
        {
            get
            {
                return ((App)Application.Current);
            }
        }

        /// <summary>
        /// Example: "A:B" finds entry A and then its child B; if A has no child B, the value goes
        /// to A itself, and parts after the second are ignored. The value is written with this App
        /// as source and the current UTC time, and the stored Value is read back. Null means the
        /// name was missing or the setter threw, and callers can't tell these apart.
        /// </summary>
        public object SetWkn(string wkn, double value)
        {
            List<string> wkns = wkn.Split(':').ToList();
            wkn = wkns[0];
            if (AppSharedMemory.MemoryParameters.Any(pred => pred.IsWellKnownName && pred.Name == wkn))
            {
                var mp = AppSharedMemory.MemoryParameters.First(pred => pred.IsWellKnownName && pred.Name == wkn);
                if (wkns.Count >= 2 && mp.Memory.Parameters.Any(pred => pred.Name == wkns[1]))
                    mp = mp.Memory.Parameters.First(pred => pred.Name == wkns[1]);
                try
                {
                    mp.SetMemoryParameterValue(this, value, DateTimeOffset.UtcNow);
                    return mp.Value;
                }
                catch { }
            }
            else
                return null;
            return null;
        }

        /// <summary>
        /// Same lookup as SetWkn, but the value is written as text and ValueString is read back;
        /// null again covers both a missing name and a failing setter.
        /// </summary>
        public string SetWknString(string wkn, string value)
        {
            List<string> wkns = wkn.Split(':').ToList();
            wkn = wkns[0];
            if (AppSharedMemory.MemoryParameters.Any(pred => pred.IsWellKnownName && pred.Name == wkn))
            {
                var mp = AppSharedMemory.MemoryParameters.First(pred => pred.IsWellKnownName && pred.Name == wkn);
                if (wkns.Count >= 2 && mp.Memory.Parameters.Any(pred => pred.Name == wkns[1]))
                    mp = mp.Memory.Parameters.First(pred => pred.Name == wkns[1]);
                try
                {
                    mp.SetMemoryParameterValueString(this, value, DateTimeOffset.UtcNow);
                    return mp.ValueString;
                }
                catch { }
            }
            else
                return null;
            return null;
        }


        /// <summary>
        /// Unlike the other three, this reports failure by throwing: a missing top-level name and
        /// an exception from reading Value each raise a plain Exception, and the inner exception is
        /// not kept.
        /// </summary>
        public object GetWkn(string wkn)
        {
            List<string> wkns = wkn.Split(':').ToList();
            wkn = wkns[0];
            if (AppSharedMemory.MemoryParameters.Any(pred => pred.IsWellKnownName && pred.Name == wkn))
            {
                var mp = AppSharedMemory.MemoryParameters.First(pred => pred.IsWellKnownName && pred.Name == wkn);
                if (wkns.Count >= 2 && mp.Memory.Parameters.Any(pred => pred.Name == wkns[1]))
                    mp = mp.Memory.Parameters.First(pred => pred.Name == wkns[1]);
                try
                {
                    return mp.Value;
                }
                catch
                {
                    throw new Exception("unexpected happenings here!!!");
                }
            }
            else
            {
                throw new Exception("not found!!");
            }
        }

        /// <summary>
        /// Returns null, not an exception, when the name is missing or reading ValueString throws.
        /// </summary>
        public string GetWknString(string wkn)
        {
            List<string> wkns = wkn.Split(':').ToList();
            wkn = wkns[0];
            if (AppSharedMemory.MemoryParameters.Any(pred => pred.IsWellKnownName && pred.Name == wkn))
            {
                var mp = AppSharedMemory.MemoryParameters.First(pred => pred.IsWellKnownName && pred.Name == wkn);
                if (wkns.Count >= 2 && mp.Memory.Parameters.Any(pred => pred.Name == wkns[1]))
                    mp = mp.Memory.Parameters.First(pred => pred.Name == wkns[1]);
                try
                {
                    return mp.ValueString;
                }
                catch { }
            }
            else
            {
                return null;
            }
            return null;
        }
    }
}
