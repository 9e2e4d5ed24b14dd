/*
 * Decodes and edits 32-bit ARINC 429 words for one port and shows them in a WPF data grid, using
 * label bits 0-7, SDI 8-9, SSM 29-30 and parity 31. A429Record entries placed in
 * A429ViewModel.UnProcessedRecordsBuffer are drained by Update into a fixed cache of 1024 A429Word
 * slots indexed by label * 4 + SDI. Update stages first-seen words in newActiveWords, and
 * ProcessNewActiveWords moves them into the ActiveWords collection. Loading an ICD element resets
 * the cache and queues each defined word, and the A429_Layout handlers turn buttons, menu items
 * and committed grid edits into Interface_A429Word requests in the add, remove and update lists,
 * which this code only fills.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Markup;

namespace S2309_DATA_PANEL
{
    public partial class A429_Layout : UserControl
    {
        // ==============================================================================
        //  SECTION I: Class definitions
        // ==============================================================================
        public class A429Record
        {
            /// <summary>
            /// Pairs a raw 32-bit word with its timestamp; the properties below read and write bit
            /// fields of Word in place. For 0x60001E12, Label is 0x12, Sdi is 2, Ssm is 3 and
            /// Parity is 0. Each setter masks its value to the field width first, so setting Label
            /// to 0x1A5 on that word keeps only 0xA5 and gives 0x60001EA5.
            /// </summary>
            public A429Record(uint word, DateTimeOffset time)
            {
                Word = word;
                Time = time;
            }
            public uint Word { get; set; }
            public uint Label
            {
                get { return Word & 0xff; }
                set { Word = (Word & 0xffffff00) | (value & 0xff); }
            }
            public uint Sdi
            {
                get { return (Word >> 8) & 0x3; }
                set { Word = (Word & 0xfffffcff) | ((value & 0x3) << 8); }
            }
            public uint Ssm
            {
                get { return (Word >> 29) & 0x3; }
                set { Word = (Word & 0x9fffffff) | ((value & 0x3) << 29); }
            }
            public uint Parity
            {
                get { return (Word >> 31) & 0x1; }
                set { Word = (Word & 0x7fffffff) | ((value & 0x1) << 31); }
            }
            public DateTimeOffset Time { get; set; }
            public uint Ticks { get; set; }
        }
        /// <summary>
        /// Numbering: Even is 0, Odd 1, None 2. ICD parity attributes are parsed into it by name
        /// with Enum.TryParse, and Odd is the starting value wherever a word is created or reset
        /// here.
        /// </summary>
        public enum A429Parity : byte
        {
            Odd = 1,
            Even = 0,
            None = 2
        }
        /// <summary>
        /// One request for the hardware side, queued in A429WordsToAdd, A429WordsToRemove or
        /// A429WordsToUpdate. Word carries the full 32-bit value, whose low 10 bits hold the label
        /// and SDI; several remove requests and the unique-SDI toggle set Rate to 0.
        /// </summary>
        public class Interface_A429Word
        {
            public uint Word { get; set; }
            public double Rate { get; set; }
            public A429Parity Parity { get; set; }
            public bool IsUniqueSdi { get; set; }
        }
        /// <summary>
        /// Per-port state behind the grid. Cache holds 1024 A429Word objects built once, one per
        /// label (0-255) times SDI (0-3), and every lookup goes through GetCache. Property setters
        /// raise PropertyChanged so bound icons, tooltips and opacities follow IsRun and IsHs.
        /// </summary>
        public class A429ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            XElement xmlDefinition;
            private bool _is_run;
            /// <summary>
            /// Set by the run/pause button handler; nothing in this code sets it back to false.
            /// </summary>
            public bool IsRunUserEdit = false;
            private bool _is_hs;
            /// <summary>
            /// Set to true by the speed button and when a TX port's ICD asks for low speed; nothing
            /// in this code resets it.
            /// </summary>
            public bool IsHsUserEdit = false;
            private string _name;
            private string _status = "initializing... ";
            private string _stopRunIconSource;
            private string _stopRunToolTip;
            private double _stopRunOpacity;
            private string _speedIconSource;
            private string _speedToolTip;
            private double _speedOpacity;
            /// <summary>
            /// Request queues for the hardware side; this code only appends to them, from Update,
            /// the XmlDefinition setter and the layout's handlers.
            /// </summary>
            public List<Interface_A429Word> A429WordsToAdd = new List<Interface_A429Word>();
            public List<Interface_A429Word> A429WordsToRemove = new List<Interface_A429Word>();
            public List<Interface_A429Word> A429WordsToUpdate = new List<Interface_A429Word>();
            /// <summary>
            /// Update processes this buffer and then empties it. Records is read by GetLogRecords,
            /// which iterates over a ToList copy.
            /// </summary>
            public List<A429Record> UnProcessedRecordsBuffer = new List<A429Record>();
            public List<A429Record> Records = new List<A429Record>();
            /// <summary>
            /// Only grows through ProcessNewActiveWords; Update stages first-seen words in
            /// newActiveWords instead of adding here.
            /// </summary>
            private ObservableCollection<A429Word> activeWords = new ObservableCollection<A429Word>(); // user-editable
            private List<A429Word> newActiveWords = new List<A429Word>();
            /// <summary>
            /// Index is label * 4 + sdi, so slot 72 is label 0x12 SDI 0. The count must stay 1024,
            /// because GetCache and the update array in Update index this range directly.
            /// </summary>
            private List<A429Word> Cache = new List<A429Word>();
            /// <summary>
            /// Multiplies every rate that A429Word.ComputeRate publishes.
            /// </summary>
            public double RateFactor = 1.0;

            public A429ViewModel(object hardware, object port, string name, bool is_tx_port)
            {
                // IsRun and IsHs are assigned through their setters so the icon and tooltip fields
                // start filled. The cache is built here before anything calls GetCache, which
                // indexes it without checking its size.
                Hardware = hardware;
                HardwarePort = port;
                IsRun = false;
                IsHs = true;
                Name = name;
                IsTxPort = is_tx_port;

                // build cache, avoid dynamic memory at runtime...
                for (int ii = 0; ii < 1024; ii++)
                {
                    Cache.Add(new A429Word(this));
                }
                // The new collection goes into activeWords through the property, and ActiveWords
                // returns this same object until it is set again.
                ActiveWords = new ObservableCollection<A429Word>();
            }

            /// <summary>
            /// Processes buffered records from newest to oldest, so only the newest record per slot
            /// updates a word's value. The local update array marks slots already handled in this
            /// call; a word without unique SDI uses its label's SDI 0 mark for all four SDIs. Older
            /// records for a marked slot skip the value update but still count toward ComputeRate.
            /// For record 0x60001E12 on a unique-SDI label the mark is index 0x12 * 4 + 2 = 74; on
            /// a shared label it is 72.
            /// </summary>
            public void Update()
            {
                bool[] update = new bool[1024];
                for(int ii = UnProcessedRecordsBuffer.Count - 1; ii >= 0; ii--)
                {
                    var record = UnProcessedRecordsBuffer[ii];
                    var cachedWord = GetCache(record.Label, record.Sdi);
                    bool update_value = update[(record.Label * 4) + record.Sdi];
                    if (!cachedWord.IsUniqueSDI)
                    {
                        update_value = update[record.Label * 4];
                    }

                    // Only the first record seen for a slot, the newest, gets here. A word with
                    // IsUserEditting set keeps its value and is not staged, so a cell edit in
                    // progress is not overwritten, but its slot is still marked done below.
                    if (!update_value)
                    {
                        // unprocessed active word
                        if (!cachedWord.IsUserEditting)
                        {
                            // Staging avoids duplicates against both lists: shared-SDI words are
                            // matched by their Label text, unique-SDI words by bits 0-9, the label
                            // and SDI, of the stored word.
                            if (!cachedWord.IsUniqueSDI)
                            {
                                if (!newActiveWords.Any(pred => pred.Label == cachedWord.Label) && !ActiveWords.Any(pred => pred.Label == cachedWord.Label))
                                {
                                    newActiveWords.Add(cachedWord);
                                }
                            }
                            else
                            {
                                if (!newActiveWords.Any(pred => (pred.Word & 0x3ff) == (cachedWord.Word & 0x3ff)) && !ActiveWords.Any(pred => (pred.Word & 0x3ff) == (cachedWord.Word & 0x3ff)))
                                {
                                    newActiveWords.Add(cachedWord);
                                }
                            }

                            // When Setter is null the record is written first, with this view
                            // model as setter, before the Setter comparison below.
                            if(cachedWord.Memory.Setter == null)
                            {
                                cachedWord.Update(record, this);
                            }

                            // A setter other than this view model means the memory was last
                            // written elsewhere, such as by a grid edit; its current value, masked
                            // to 32 bits, is queued as an update before the record is written over
                            // it.
                            if (cachedWord.Memory.Setter != this)
                            {
                                // this hands off changes made in the UI, grid or otherwise, to the hardware interface
                                var add_remove = new Interface_A429Word();
                                add_remove.Word = (uint)(cachedWord.Memory.Memory & 0xffffffff);
                                add_remove.Rate = cachedWord.Rate;
                                add_remove.Parity = cachedWord.Parity;
                                add_remove.IsUniqueSdi = cachedWord.IsUniqueSDI;
                                A429WordsToUpdate.Add(add_remove);
                            }
                            // update after the datagrid so that, when the user changes a shared
                            // variable, it is overwritten here
                            cachedWord.Update(record, this);

                        }
                        // Marking uses the same index rule as the lookup above, so older records
                        // for this slot later in the loop skip the value update.
                        if (cachedWord.IsUniqueSDI)
                        {
                            update[(record.Label * 4) + record.Sdi] = true;
                        }
                        else
                        {
                            update[record.Label * 4] = true;
                        }

                    }
                    // Runs for every record, including older ones skipped above, so Rate counts
                    // all received words for the slot.
                    cachedWord.ComputeRate();
                }
                // Every buffered record is dropped here, including the older ones per slot; none
                // are kept for a later call.
                UnProcessedRecordsBuffer.Clear();
            }
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the calling property's name, so property setters call this
            /// without arguments while other members pass the name.
            /// </summary>
            protected void NotifyPropertyChange([CallerMemberName] string propertyName = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            /// <summary>
            /// Setting this reloads the ICD for the port: all cache slots are reset, a TX port
            /// takes its speed from the speed attribute, and each a429Word child is applied to its
            /// cache slot and queued in A429WordsToAdd. A null value only resets. An exception
            /// shows a message and leaves xmlDefinition null, but requests queued before the
            /// failure stay in the list. The IcdName change is raised in every case.
            /// </summary>
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                set
                {
                    try
                    {
                        xmlDefinition = value;
                        // The reset resolves slots through GetCache; once a label's SDI 0 slot has
                        // IsUniqueSDI cleared, the later SDI passes for that label resolve back to
                        // the SDI 0 slot. Setting an A429Word's XmlDefinition to null also clears
                        // its name and sets Rate 10 and parity Odd.
                        for(uint label = 0; label < 256; label++)
                        {
                            for (uint sdi = 0; sdi < 4; sdi++)
                            {
                                var cachedWord = GetCache(label, sdi);
                                cachedWord.Memory.Parameters.Clear();
                                cachedWord.XmlDefinition = null;
                                cachedWord.IsUniqueSDI = false;
                            }
                        }

                        if (xmlDefinition != null)
                        {
                            // Speed is taken from the ICD only on a TX port: any speed other than
                            // Low gives high speed, and Low also sets IsHsUserEdit.
                            if(IsTxPort == true)
                            {
                                IsHs = true;
                                if ((XmlDefinition.Attribute("speed") != null) && (XmlDefinition.Attribute("speed").Value == "Low"))
                                {
                                    IsHs = false;
                                    IsHsUserEdit = true;
                                }
                            }

                            // Clears the definition on all 1024 slots by index, including SDI 1-3
                            // slots that the GetCache loop above resolved away from.
                            for (int ii = 0; ii < Cache.Count; ii++)
                            {
                                Cache[ii].XmlDefinition = null;
                            }
                            
                            // write new initial configuration, if one exists
                            foreach (XElement word in xmlDefinition.Elements("a429Word"))
                            {
                                // Numeric attributes pass through Utilities.PythonValueConverter
                                // before conversion, and a missing label attribute throws into the
                                // catch. Defaults are parity Odd, sdi 0 and rate 10; a parity text
                                // that TryParse rejects leaves Even, the enum's 0 value that
                                // TryParse writes on failure.
                                uint label = Convert.ToUInt32(Utilities.PythonValueConverter(word.Attribute("label").Value));
                                A429Parity parity = A429Parity.Odd;
                                if(word.Attribute("parity") != null) Enum.TryParse(word.Attribute("parity").Value, out parity);
                                uint sdi = 0;
                                if (word.Attribute("sdi") != null) sdi = Convert.ToUInt32(Utilities.PythonValueConverter(word.Attribute("sdi").Value));
                                ushort rate = 10;
                                if (word.Attribute("rate") != null) rate = Convert.ToUInt16(Utilities.PythonValueConverter(word.Attribute("rate").Value));
                                // The label's slot is marked unique first, so that GetCache finds
                                // this SDI's own slot.
                                if (word.Attribute("sdi") != null) GetCache(label, 0).IsUniqueSDI = true;
                                var cachedWord = GetCache(label, sdi);
                                // A word without an sdi attribute stays shared, so all four SDIs
                                // of its label resolve to the SDI 0 slot.
                                cachedWord.IsUniqueSDI = (word.Attribute("sdi") != null);
                                cachedWord.XmlDefinition = word;
                                // Label goes in bits 0-7 and SDI in bits 8-9; label 0x12 with sdi
                                // 2 gives 0x212.
                                uint sdi_label = (sdi << 8) | (label & 0xff);
                                uint dummy_word = cachedWord.Word; // the word's own slot; without sdi= it is the shared label's
                                // Bits 10-31 are kept from the current value of the word's slot,
                                // and bits 0-9 become the label and SDI. For example, a current
                                // word of 0x60001C12 with sdi_label 0x212 becomes 0x60001E12.
                                dummy_word = (dummy_word & ~(uint)(0x000003ff)) | (sdi_label & 0x000003ff);
                                // add word based on xml
                                var add_remove = new Interface_A429Word();
                                // Rate is the ICD value or 10, and IsUniqueSdi follows whether the
                                // element had an sdi attribute.
                                add_remove.Word = dummy_word;
                                add_remove.Rate = rate;
                                add_remove.Parity = parity;
                                add_remove.IsUniqueSdi = cachedWord.IsUniqueSDI;
                                A429WordsToAdd.Add(add_remove);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("icd fault + \n" + e.Message);
                        xmlDefinition = null;
                    }
                    NotifyPropertyChange("IcdName");
                }
            }

            /// <summary>
            /// A missing name attribute throws inside the try, which gives the error text; a null
            /// definition gives the no-ICD text.
            /// </summary>
            public string IcdName
            {
                get
                {
                    try
                    {
                        if (xmlDefinition != null)
                        {
                            return xmlDefinition.Attribute("name").Value;
                        }
                        else
                        {
                            return "[no icd selected]";
                        }
                    }
                    catch
                    {
                        return "[error with icd]";
                    }
                }
            }

            /// <summary>
            /// Write-only: the path goes with the element name a429Bus and this port's Name to
            /// Utilities.GetXmlFromIcdPath, and the result passes through the XmlDefinition setter
            /// with all its resets and queued adds.
            /// </summary>
            public string IcdPath
            {
                set
                {
                    XmlDefinition = Utilities.GetXmlFromIcdPath(value, "a429Bus", Name);
                }
            }

            public object Hardware { get; set; }
            public object HardwarePort { get; set; }
            /// <summary>
            /// While running, the play icon is shown with a pause tooltip; while stopped, the pause
            /// icon with a run tooltip. Every set restores StopRunOpacity to 1.0, so the run/pause
            /// handler can only dim the button after toggling.
            /// </summary>
            public bool IsRun
            {
                get { return _is_run; }
                set
                {
                    _is_run = value;
                    if (_is_run)
                    {
                        StopRunIconSource = ".\\Images\\PlayButton.png";
                        StopRunToolTip = "press to pause this port...";
                    }
                    else
                    {
                        StopRunIconSource = ".\\Images\\PauseButton.png";
                        StopRunToolTip = "press to run this port...";
                    }
                    StopRunOpacity = 1.0;
                    NotifyPropertyChange();
                }
            }
            /// <summary>
            /// High speed shows the HS icon and low speed the LS icon; each set restores
            /// SpeedOpacity to 1.0, in the same way as IsRun.
            /// </summary>
            public bool IsHs
            {
                get { return _is_hs; }
                set
                {
                    _is_hs = value;
                    if (_is_hs)
                    {
                        SpeedIconSource = ".\\Images\\HsButton.png";
                        SpeedToolTip = "press to change to low speed...";
                    }
                    else
                    {
                        SpeedIconSource = ".\\Images\\LsButton.png";
                        SpeedToolTip = "press to change to high speed...";
                    }
                    SpeedOpacity = 1.0;
                    NotifyPropertyChange();
                }
            }
            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    NotifyPropertyChange();
                }
            }
            public string Status
            {
                get { return _status; }
                set
                {
                    _status = value;
                    NotifyPropertyChange();
                }
            }
            public string StopRunIconSource
            {
                get { return _stopRunIconSource; }
                set
                {
                    _stopRunIconSource = value;
                    NotifyPropertyChange();
                }
            }
            public string StopRunToolTip
            {
                get { return _stopRunToolTip; }
                set
                {
                    _stopRunToolTip = value;
                    NotifyPropertyChange();
                }
            }
            public double StopRunOpacity
            {
                get { return _stopRunOpacity; }
                set
                {
                    _stopRunOpacity = value;
                    NotifyPropertyChange();
                }
            }
            public string SpeedIconSource
            {
                get { return _speedIconSource; }
                set
                {
                    _speedIconSource = value;
                    NotifyPropertyChange();
                }
            }
            public string SpeedToolTip
            {
                get { return _speedToolTip; }
                set
                {
                    _speedToolTip = value;
                    NotifyPropertyChange();
                }
            }
            public double SpeedOpacity
            {
                get { return _speedOpacity; }
                set
                {
                    _speedOpacity = value;
                    NotifyPropertyChange();
                }
            }
            /// <summary>
            /// Read by the XmlDefinition setter to decide whether the ICD speed attribute applies.
            /// </summary>
            public bool IsTxPort { get; set; }
            /// <summary>
            /// Builds one log line per record in Records, in list order: port name, 3-digit octal
            /// label, 8-digit lowercase hex word, then the word's name and each decoded parameter
            /// as name:value with units. For port RX1 and word 0x60001E12 the line starts
            /// RX1,022,0x60001e12. Decoding writes each record into a MemoryLocation from
            /// cachedWord.Memory.Clone, kept per call in dict, not into the cached word's own
            /// Memory.
            /// </summary>
            public List<S2309_Interface.LogRecord> GetLogRecords()
            {
                SharedMemory.MemoryLocation[] dict = new SharedMemory.MemoryLocation[1024];
                List<S2309_Interface.LogRecord> records = new List<S2309_Interface.LogRecord>();
                // ToList takes a new list first, so a change to Records while lines are being
                // built does not break this enumeration.
                foreach (var record in Records.ToList())
                {
                    string log_line = Name + "," + Convert.ToString(record.Label, 8).PadLeft(3, '0') + ",0x" + Convert.ToString(record.Word, 16).ToLower().PadLeft(8, '0');
                    // Label is masked to 8 bits and Sdi to 2, so the values passed to GetCache
                    // here are in range.
                    var cachedWord = GetCache(record.Label, record.Sdi);
                    if (cachedWord != null)
                    {
                        // Name is null for a word the ICD does not define, which adds an empty
                        // field after the comma.
                        log_line += "," + cachedWord.Name;
                        // this puts a new memory object into the dictionary using the sdi (which is part of the memorylocation name comparison match)
                        var ml = dict[(record.Label * 4) + record.Sdi];
                        // The first record of a slot creates the clone, and later records of that
                        // slot reuse it, each setting its own word before the parameters are read.
                        if (ml == null)
                        {
                            ml = cachedWord.Memory.Clone(this, 0);
                            dict[(record.Label * 4) + record.Sdi] = ml;
                        }
                        ml.SetMemoryLocation(this, record.Word, DateTimeOffset.UtcNow);
                        foreach (var parameter in ml.Parameters)
                        {
                            log_line += "," + parameter.Name + ":" + parameter.ValueString;
                            // Units are appended after a space only when non-empty.
                            if (parameter.Units != "")
                            {
                                log_line += " " + parameter.Units;
                            }
                        }
                    }
                    var log_record = new S2309_Interface.LogRecord(record.Time, log_line);
                    records.Add(log_record);
                }
                return records;
            }
            public ObservableCollection<A429Word> ActiveWords { get { return activeWords; } set { activeWords = value; } }
            /// <summary>
            /// Resolves a label and SDI to a cache slot. The label's SDI 0 slot, at index label *
            /// 4, decides: if its IsUniqueSDI is set the SDI picks slot label * 4 + sdi, otherwise
            /// every SDI shares the SDI 0 slot. Label 0x12 with SDI 2 gives slot 74 when unique and
            /// 72 when not. A label of 256 or more, or an SDI of 4 or more, returns null.
            /// </summary>
            public A429Word GetCache(uint label, uint sdi)
            {
                A429Word ret = null;
                if (label < 256 && sdi < 4)
                {
                    ret = Cache[(int)label * 4];
                    if (ret.IsUniqueSDI)
                    {
                        ret = Cache[(int)label * 4 + (int)sdi];
                    }
                }
                return ret;
            }
            /// <summary>
            /// Moves the words Update staged into the collection ActiveWords returns, then empties
            /// the staging list.
            /// </summary>
            public void ProcessNewActiveWords()
            {
                foreach (var active_word in newActiveWords)
                {
                    activeWords.Add(active_word);
                }
                newActiveWords.Clear();
                NotifyPropertyChange("ActiveWords");
            }
            /// <summary>
            /// Emptying both lists lets Update stage every word again, since its duplicate check
            /// looks at both; rows come back as new records arrive.
            /// </summary>
            public void ClearActiveWords()
            {
                activeWords.Clear();
                newActiveWords.Clear();
                NotifyPropertyChange("ActiveWords");
            }
        }
        /// <summary>
        /// One cache slot: a MemoryLocation holds the word value, and Label, Hex, Binary and
        /// EngineeringUnits are computed from it on each read. Their setters are empty, so grid
        /// edits take effect only through A429_Layout.UserUpdateValue, which writes to Memory or
        /// queues requests.
        /// </summary>
        public class A429Word : System.ComponentModel.INotifyPropertyChanged
        {
            double filtered_rate = 0;
            /// <summary>
            /// Counts ComputeRate calls since last_rate_time.
            /// </summary>
            int word_count = 0;
            DateTime last_rate_time = DateTime.Now;
            bool is_user_editting = false;
            double _opacity;
            XElement xmlDefinition;
            /// <summary>
            /// Each word adds its own location through App.S2309.AppSharedMemory, passing vm, so
            /// the view model constructor's 1024 cache entries add 1024 locations.
            /// </summary>
            public A429Word(A429ViewModel vm)
            {
                ViewModel = vm;
                Memory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(vm);
            }
            /// <summary>
            /// Counts one word per call and publishes a rate once more than 5000 ms have passed
            /// since the last publish: the count divided by 5, times the view model's RateFactor,
            /// rounded to one decimal. With 47 calls in the window and factor 1.0, Rate becomes
            /// 9.4. The divisor stays 5 even when the window ran longer, and a word that stops
            /// receiving keeps its last Rate, since Update calls this only for received records.
            /// </summary>
            public void ComputeRate()
            {
                word_count += 1;
                if (DateTime.Now.Subtract(last_rate_time).TotalMilliseconds > 5000)
                {
                    last_rate_time = DateTime.Now;
                    filtered_rate = ((double)word_count / 5.0) * ViewModel.RateFactor;
                    Rate = Math.Round(filtered_rate, 1);
                    word_count = 0;
                    NotifyPropertyChange("Rate");
                }
            }
            /// <summary>
            /// Writes a record into Memory with the given setter, formats Time as hours, minutes,
            /// seconds and milliseconds, resets Opacity to 1 to undo the dimming set through
            /// IsUserEditting, and raises change events for every derived column.
            /// </summary>
            public void Update(A429Record record, object setter)
            {
                Opacity = 1;
                Time = record.Time.ToString("HH:mm:ss.fffZ");
                Memory.SetMemoryLocation(setter, record.Word, record.Time);
                NotifyPropertyChange("Word");
                NotifyPropertyChange("Label");
                NotifyPropertyChange("Hex");
                NotifyPropertyChange("Binary");
                NotifyPropertyChange("EngineeringUnits");
                NotifyPropertyChange("Time");
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChange([CallerMemberName]string propertyName = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public SharedMemory.MemoryLocation Memory { get; set; }
            /// <summary>
            /// Read from Memory on each access; the empty setter ignores binding writes.
            /// </summary>
            public uint Word { get { return Convert.ToUInt32(Memory.Memory); } set { } }
            public string Label
            {
                get
                {
                    // Three octal digits of bits 0-7, plus -SDI for a unique-SDI word: 0x60001E12
                    // shows as 022 when shared and 022-2 when unique. UserUpdateValue drops the
                    // suffix when parsing an edit.
                    string updateValue = Convert.ToString(Word & 0xff, 8).PadLeft(3, '0');
                    if (IsUniqueSDI)
                    {
                        updateValue += "-" + ((Word >> 8) & 0x3).ToString();
                    }
                    return updateValue;
                }
                set { }
            }
            public string Hex
            {
                get
                {
                    // Eight upper-case hex digits after 0x, such as 0x60001E12.
                    string updateValue = "0x" + Convert.ToString(Word, 16).ToUpper().PadLeft(8, '0');
                    return updateValue;
                }
                set
                {

                }
            }
            public string Binary
            {
                get
                {
                    // Groups bits as parity 31, SSM 29-30, then 26-28, 22-25, 18-21, 14-17, 10-13,
                    // SDI 8-9 and label 0-7, separated by spaces. 0x60001E12 shows as 0 11 000
                    // 0000 0000 0000 0111 10 00010010, which UserUpdateValue reads back after
                    // removing the spaces.
                    string updateValue = Convert.ToString((Word >> 31) & 0x1, 2) + " ";
                    updateValue += Convert.ToString((Word >> 29) & 0x3, 2).PadLeft(2, '0') + " ";
                    updateValue += Convert.ToString((Word >> 26) & 0x7, 2).PadLeft(3, '0') + " ";
                    updateValue += Convert.ToString((Word >> 22) & 0x0f, 2).PadLeft(4, '0') + " ";
                    updateValue += Convert.ToString((Word >> 18) & 0x0f, 2).PadLeft(4, '0') + " ";
                    updateValue += Convert.ToString((Word >> 14) & 0x0f, 2).PadLeft(4, '0') + " ";
                    updateValue += Convert.ToString((Word >> 10) & 0x0f, 2).PadLeft(4, '0') + " ";
                    updateValue += Convert.ToString((Word >> 8) & 0x3, 2).PadLeft(2, '0') + " ";
                    updateValue += Convert.ToString((Word >> 0) & 0xff, 2).PadLeft(8, '0');
                    return updateValue;
                }
                set
                {

                }
            }
            public string EngineeringUnits
            {
                get
                {
                    // Multi-line text for an ICD-defined word: a header of name and parity, then
                    // one line per parameter with bit range, name and value. A word without a Name
                    // gives an empty string.
                    string updateValue = "";
                    if (Name != null)
                    {
                        updateValue += Name + " (" + Parity + ")\n";
                        foreach (var p in Memory.Parameters)
                        {
                            // The range runs from the first field's start bit to the end of the
                            // last field, taking the first as lowest and the last as highest. A
                            // field at bit 10 of length 19 gives 28-10, padded to five characters;
                            // a one-bit parameter shows its bit alone.
                            uint msb = p.Fields[p.Fields.Count - 1].Bit + p.Fields[p.Fields.Count - 1].Length - 1;
                            uint lsb = p.Fields[0].Bit;
                            string tab = (msb.ToString() + "-" + lsb.ToString()).PadLeft(5);
                            if (msb == lsb)
                            {
                                tab = lsb.ToString().PadLeft(5);
                            }
                            updateValue += "  " + tab + " " + p.Name + ": ";
                            // A non-default Encoding prints Value with Units and no space between;
                            // otherwise a non-integer value prints as a double, and an integer
                            // prints its matching enumeration description if one exists, else the
                            // number and units. A conversion failure prints ERROR for that line
                            // only.
                            if (p.Encoding != default(SharedMemory.MemoryParameter.EncodingType))
                            {
                                updateValue += p.Value.ToString() + p.Units + "\n";
                            }
                            else if (p.IsInteger == false)
                            {
                                try
                                {
                                    double fVal = Convert.ToDouble(p.Value);
                                    updateValue += fVal.ToString() + " " + p.Units + "\n";
                                }
                                catch
                                {
                                    updateValue += "ERROR \n";
                                }
                            }
                            else
                            {
                                try
                                {
                                    var iVal = Convert.ToInt64(p.Value);
                                    if (p.Enumerations.Any(pred => pred.Value == iVal))
                                    {
                                        updateValue += p.Enumerations.First(pred => pred.Value == iVal).Description + "\n";
                                    }
                                    else
                                    {
                                        updateValue += iVal.ToString() + " " + p.Units + "\n";
                                    }
                                }
                                catch
                                {
                                    updateValue += "ERROR \n";
                                }
                            }
                        }
                        // Drops the final newline; inside this branch the text holds at least the
                        // header line.
                        if (updateValue != "")
                        {
                            updateValue = updateValue.Substring(0, updateValue.Length - 1);
                        }
                    }
                    return updateValue;
                }
                set { }
            }
            public string Time { get; set; }
            public double Rate { get; set; }
            public string Name { get; set; }
            public bool IsUniqueSDI { get; set; }
            public bool ToggleIsUniqueSDI { get; set; }
            public A429Parity Parity { get; set; }
            public A429ViewModel ViewModel { get; set; }
            /// <summary>
            /// Any set, true or false, dims the row to 0.6; only Update restores full opacity, so a
            /// row stays dim after an edit until its next record is processed.
            /// </summary>
            public bool IsUserEditting { get { return is_user_editting; } set { is_user_editting = value; Opacity = 0.6; } }

            public double Opacity { get { return _opacity; } set { _opacity = value; NotifyPropertyChange(); } }
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                set
                {
                    // Applies one a429Word ICD element: parameters, name, rate (10) and parity
                    // (Odd) are reset first, then name, rate, parity and each parameter child are
                    // read. A null value leaves the reset state. On an exception the message is
                    // shown and xmlDefinition becomes null, while name, rate, parity and any
                    // parameters added before the failure stay as set.
                    try
                    {
                        xmlDefinition = value;
                        Memory.Parameters.Clear();
                        Name = null;
                        Rate = 10;
                        Parity = A429Parity.Odd;
                        if (value != null)
                        {
                            if (value.Attribute("name") != null)
                            {
                                Name = value.Attribute("name").Value;
                            }
                            if (value.Attribute("rate") != null)
                            {
                                Rate = Convert.ToUInt32(Utilities.PythonValueConverter(value.Attribute("rate").Value));
                            }
                            A429Parity updateValue;
                            // A parity text TryParse rejects keeps Odd here, since the parsed
                            // value is used only on success.
                            if (value.Attribute("parity") != null && Enum.TryParse(value.Attribute("parity").Value, out updateValue))
                            {
                                Parity = updateValue;
                            }
                            foreach (XElement i in value.Elements("parameter"))
                            {
                                // 'AddNew_MemoryParameter' will throw an exception if the parameter is invalid
                                App.S2309.AppSharedMemory.AddNew_MemoryParameter(Memory, i);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        xmlDefinition = null;
                        MessageBox.Show("icd error with a429word: \n" + e.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Each reminder message box shows once per layout instance.
        /// </summary>
        private bool addButtonReminder = false;
        private bool removeButtonReminder = false;
        /// <summary>
        /// The save button fetches log records from it for Port.
        /// </summary>
        public S2309_Interface HardwareInterface { get; set; }
        public object Port { get; set; }

        // ==============================================================================
        //  SECTION II: Constructors
        // ==============================================================================
        public A429_Layout(S2309_Interface interface_, object port, A429ViewModel vm)
        {
            // DataContext is set before InitializeComponent, and the handlers below act on the
            // view model only when DataContext is exactly an A429ViewModel, not a subclass.
            DataContext = vm;
            HardwareInterface = interface_;
            Port = port;
            InitializeComponent();
        }

        // ==============================================================================
        //  SECTION IV: Functions and Event handlers
        // ==============================================================================
        private void Port_StopRunButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the run state, then dims the button and flags the change as user made;
            // dimming must follow the toggle because the IsRun setter resets opacity to 1.0.
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                var vm = (A429ViewModel)DataContext;
                vm.IsRun = !vm.IsRun;
                vm.StopRunOpacity = 0.6;
                vm.IsRunUserEdit = true;
            }
        }

        private void Port_SpeedButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                var vm = (A429ViewModel)DataContext;
                // Same order as the run button: the IsHs setter restores opacity, so dimming comes
                // after.
                vm.IsHs = !vm.IsHs;
                vm.SpeedOpacity = 0.6;
                vm.IsHsUserEdit = true;
            }
        }

        private void Port_SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                // Records come from HardwareInterface for this Port and are saved with the
                // hardware description.
                var records = HardwareInterface.GetLogRecords(Port);
                S2309_Interface.SaveRecords(records, HardwareInterface.GetHardwareDescription());
            }
        }
        private void Port_RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                var viewModel = (A429ViewModel)DataContext;
                // Empties the grid; words reappear as Update stages them from new records.
                viewModel.ClearActiveWords();
            }
        }
        private void Port_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                // Flagging the row's word makes Update skip its value and staging until the edit
                // ends.
                var port = (A429Word)e.Row.DataContext;
                port.IsUserEditting = true;
            }
        }
        private void Port_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (
                (DataContext.GetType() == typeof(A429ViewModel)) &&
                (e.Row.DataContext.GetType() == typeof(A429Word))
                )
            {
                // The column header text chooses how UserUpdateValue parses the edited TextBox
                // text.
                var word = (A429Word)e.Row.DataContext;
                string column = e.Column.Header.ToString();
                string updateValue = ((TextBox)e.EditingElement).Text;
                A429ViewModel viewModel = (A429ViewModel)DataContext;
                // An edit cancelled with Escape is not applied.
                if (e.EditAction == DataGridEditAction.Commit)
                    UserUpdateValue(viewModel, word, column, updateValue);
                // Cleared for both commit and cancel, so Update resumes writing this word either
                // way.
                word.IsUserEditting = false;
            }
        }
        private void IcdButton_Click(object sender, RoutedEventArgs e)
        {
            string fileName = Utilities.ChooseIcdFileDialog();
            // An empty file name means no file was chosen, and the ICD is left as it is.
            if (fileName != "")
            {
                if (DataContext.GetType() == typeof(A429ViewModel))
                {
                    var viewModel = (A429ViewModel)DataContext;
                    // Loading the ICD resets the cache and queues its words; clearing ActiveWords
                    // afterwards lets rows be rebuilt with the new names and unique-SDI flags.
                    viewModel.IcdPath = fileName;
                    viewModel.ClearActiveWords();
                }
            }
        }
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                var viewModel = (A429ViewModel)DataContext;
                var labelDialog = new NewLabelDialog();
                // The main window is dimmed while the modal dialog is open and restored after it
                // closes.
                App.Current.MainWindow.Opacity = 0.7;
                labelDialog.ShowDialog();
                App.Current.MainWindow.Opacity = 1.0;

                // A Rate of -1 from the dialog queues nothing; otherwise the dialog's Label value
                // becomes the whole request Word, as a shared-SDI word with odd parity.
                if (labelDialog.Rate != -1)
                {
                    var add_remove = new Interface_A429Word();
                    add_remove.Word = labelDialog.Label;
                    add_remove.Rate = labelDialog.Rate;
                    add_remove.Parity = A429Parity.Odd;
                    add_remove.IsUniqueSdi = false;
                    viewModel.A429WordsToAdd.Add(add_remove);
                }
                // The reminder is shown once, and only if the port is stopped at that moment.
                if(viewModel.IsRun == false)
                {
                    if(addButtonReminder == false)
                    {
                        MessageBox.Show("don't forget to start this port after words are added");
                        addButtonReminder = true;
                    }
                }
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext.GetType() == typeof(A429ViewModel))
            {
                var viewModel = (A429ViewModel)DataContext;
                // Holding Shift removes every displayed word; otherwise only the selected row is
                // removed.
                if(Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    foreach(var word in viewModel.ActiveWords)
                    {
                        var add_remove = new Interface_A429Word();
                        add_remove.Word = word.Word;
                        add_remove.Rate = 0;
                        add_remove.Parity = word.Parity;
                        add_remove.IsUniqueSdi = word.IsUniqueSDI;
                        viewModel.A429WordsToRemove.Add(add_remove);
                    }
                }
                else
                {
                    if (A429DataGrid.SelectedItem != null)
                    {
                        // note: this implementation only removes single a429 words
                        // it doesn't handle the ambiguity of what should happen
                        // when multiple selection mode is enabled
                        var word_to_remove = (A429Word)A429DataGrid.SelectedItem;
                        var add_remove = new Interface_A429Word();
                        add_remove.Word = word_to_remove.Word;
                        add_remove.Rate = 0;
                        add_remove.Parity = word_to_remove.Parity;
                        add_remove.IsUniqueSdi = word_to_remove.IsUniqueSDI;
                        viewModel.A429WordsToRemove.Add(add_remove);
                    }
                }
                // Removal requests leave the rows in ActiveWords, so the once-only reminder points
                // to the refresh button.
                if (removeButtonReminder == false)
                {
                    MessageBox.Show("perform a refresh to clear the words still displayed");
                    removeButtonReminder = true;
                }
            }
        }

        private void A429DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The remove button is dimmed to 0.6 while no row is selected.
            if(A429DataGrid.SelectedIndex >= 0)
            {
                RemoveButton.Opacity = 1.0;
            }
            else
            {
                RemoveButton.Opacity = 0.6;
            }
            
        }
        /// <summary>
        /// Applies a committed grid edit by column header, compared without case: Label, Hex and
        /// the binary column change the whole word, Units sets named parameters, and Rate re-adds
        /// the word with the new rate. Edits that change the label, or the label or SDI of a
        /// unique-SDI word, go through Change_A429Label. In the Label, Hex, binary and Rate
        /// branches a parse error shows a message and queues nothing. Change events are raised
        /// after every edit, even one that failed or matched no column.
        /// </summary>
        public void UserUpdateValue(A429ViewModel port, A429Word word, string column, string value)
        {

            // Update value for the column selected for update
            if (column.ToLower() == "Label".ToLower())
            {
                try
                {
                    // Only the first 4 octal digits count. For example, "22" becomes "0022" = 18 =
                    // 0x12. The upper bits come from the current word, and the "-SDI" suffix of a
                    // unique-SDI row is dropped.
                    var value_stripped = value.Split('-')[0].Replace(" ", "").Replace("0o", "").PadLeft(4, '0').Substring(0, 4);
                    // Change_A429Label queues the remove and add; when the digits match the
                    // current label it returns false, and this branch then queues and writes
                    // nothing.
                    var update_word = Convert.ToUInt32(value_stripped, 8);
                    update_word = (word.Word & 0xffffff00) | (update_word & 0xff);
                    Change_A429Label(port, word, ref update_word);
                }
                catch
                {
                    MessageBox.Show("error: this doesn't seem to be a valid octal label");
                }
            }
            else if (column.ToLower() == "Hex".ToLower())
            {
                try
                {
                    // Spaces and a lowercase 0x prefix are removed, then the text is padded to 8
                    // digits or cut to its first 8, so 1E12 becomes 00001E12. Any other character
                    // makes the base-16 conversion throw into the catch.
                    var value_stripped = value.Replace(" ", "").Replace("0x", "").PadLeft(8, '0').Substring(0, 8);
                    var update_word = Convert.ToUInt32(value_stripped, 16);
                    // False means the label is unchanged, so only an update request is needed;
                    // true means the remove and add were already queued, or the user declined and
                    // update_word was set back to the current word.
                    if (Change_A429Label(port, word, ref update_word) == false)
                    {
                        var add_remove = new Interface_A429Word();
                        add_remove.Word = update_word;
                        add_remove.Rate = word.Rate;
                        add_remove.Parity = word.Parity;
                        add_remove.IsUniqueSdi = word.IsUniqueSDI;
                        port.A429WordsToUpdate.Add(add_remove);
                    }
                    // Memory gets the new word, or the unchanged current word when the user
                    // declined the label change.
                    word.Memory.SetMemoryLocation(this, update_word, DateTimeOffset.UtcNow);
                }
                catch
                {
                    MessageBox.Show("error: this doesn't seem to be a hex number");
                }
            }
            else if (column == "System.Windows.Controls.StackPanel")
            {
                // This column is recognized by the header's ToString text, the StackPanel type
                // name, rather than a caption. After spaces and a lowercase 0b prefix are removed,
                // the text is padded to 32 digits or cut to its first 32, and anything other than
                // 0 or 1 throws.
                try
                {
                    var value_stripped = value.Replace(" ", "").Replace("0b", "").PadLeft(32, '0').Substring(0, 32);
                    var update_word = Convert.ToUInt32(value_stripped, 2);
                    if (Change_A429Label(port, word, ref update_word) == false)
                    {
                        var add_remove = new Interface_A429Word();
                        add_remove.Word = update_word;
                        add_remove.Rate = word.Rate;
                        add_remove.Parity = word.Parity;
                        add_remove.IsUniqueSdi = word.IsUniqueSDI;
                        port.A429WordsToUpdate.Add(add_remove);
                    }
                    // Here the memory setter is the string user, where the Hex branch passes the
                    // layout itself.
                    word.Memory.SetMemoryLocation("user", update_word, DateTimeOffset.UtcNow);
                }
                catch
                {
                    MessageBox.Show("error: this doesn't seem to be a binary number");
                }
            }
            else if (column.ToLower() == "Units".ToLower())
            {
                // Parses text in the layout EngineeringUnits produces: each line split at ':' must
                // give exactly two parts, the last space-separated word before the colon is the
                // parameter name, and the first word after it is the value. A line like 28-10 Alt:
                // 123 ft sets Alt to 123, while the header line, having no colon, and lines with
                // extra colons are skipped. Only a parameter with exactly that name is set.
                foreach (string presumed_eng_unit in value.Split('\n').ToList())
                {
                    var pieces = presumed_eng_unit.Split(':');
                    if ((pieces.Count() == 2))
                    {
                        var label_pieces = pieces[0].Trim();
                        var components = label_pieces.Split(' ');
                        var value_pieces = pieces[1].Trim();
                        var values = value_pieces.Split(' ');
                        var parameter = components[components.Count() - 1].Trim();
                        string update_value = values[0].Trim();
                        if (word.Memory.Parameters.Any(pred => pred.Name == parameter))
                        {
                            var p = word.Memory.Parameters.First(pred => pred.Name == parameter);
                            try
                            {
                                p.SetMemoryParameterValueString(this, update_value, DateTimeOffset.UtcNow);
                            }
                            catch
                            {
                                MessageBox.Show("error: cannot set '" + parameter + "' to '" + update_value + "'");
                            }
                        }
                    }
                }
                // The memory word is queued as an update even when no parameter changed or a set
                // failed.
                var add_remove = new Interface_A429Word();
                add_remove.Word = (uint)(word.Memory.Memory & 0xffffffff);
                add_remove.Rate = word.Rate;
                add_remove.Parity = word.Parity;
                add_remove.IsUniqueSdi = word.IsUniqueSDI;
                port.A429WordsToUpdate.Add(add_remove);
            }
            else if (column.ToLower() == "Rate".ToLower())
            {
                try
                {
                    // The value must parse as a 16-bit unsigned integer before anything is queued;
                    // the old entry is then removed at its current rate and re-added at the new
                    // one.
                    UInt16 updated_rate = Convert.ToUInt16(value);
                    var add_remove = new Interface_A429Word();
                    add_remove.Word = word.Word;
                    add_remove.Rate = word.Rate;
                    add_remove.Parity = word.Parity;
                    add_remove.IsUniqueSdi = word.IsUniqueSDI;
                    port.A429WordsToRemove.Add(add_remove);
                    var add_remove2 = new Interface_A429Word();
                    add_remove2.Word = word.Word;
                    add_remove2.Rate = Convert.ToDouble(value.Trim());
                    add_remove2.Parity = word.Parity;
                    add_remove2.IsUniqueSdi = word.IsUniqueSDI;
                    port.A429WordsToAdd.Add(add_remove2);
                }
                catch
                {
                    MessageBox.Show("error: cannot set the rate for this to '" + value + "'");
                }
            }
            // These run for every column and outcome, so the row re-reads Memory after any edit
            // attempt.
            word.NotifyPropertyChange("Rate");
            word.NotifyPropertyChange("Word");
            word.NotifyPropertyChange("Label");
            word.NotifyPropertyChange("Hex");
            word.NotifyPropertyChange("Binary");
            word.NotifyPropertyChange("EngineeringUnits");
        }

        // this is a helper function to determine if the label was actually updated,
        // and whether to remove and update with an updated label
        private bool Change_A429Label(A429ViewModel port, A429Word word, ref uint update_word)
        {
            // Compares the low 8 bits for a shared-SDI word and the low 10 bits for a unique-SDI
            // word. For current word 0x60001E12 and new word 0x60001C12 the label 0x12 matches but
            // the SDI bits differ, so a unique-SDI word asks for confirmation while a shared one
            // returns false. On Yes the old word is queued for removal at its rate and the new
            // word for adding.
            if (
                (((word.Word & 0xff) != (update_word & 0xff)) && (word.IsUniqueSDI == false))
                ||
                (((word.Word & 0x3ff) != (update_word & 0x3ff)) && (word.IsUniqueSDI == true))
                )
            {
                if (MessageBox.Show("are you sure you want to change the label or sdi component of this word?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    var add_remove = new Interface_A429Word();
                    add_remove.Word = word.Word;
                    add_remove.Rate = word.Rate;
                    add_remove.Parity = word.Parity;
                    add_remove.IsUniqueSdi = word.IsUniqueSDI;
                    port.A429WordsToRemove.Add(add_remove);
                    var add_remove2 = new Interface_A429Word();
                    add_remove2.Word = update_word;
                    add_remove2.Rate = word.Rate;
                    add_remove2.Parity = word.Parity;
                    add_remove2.IsUniqueSdi = word.IsUniqueSDI;
                    port.A429WordsToAdd.Add(add_remove2);
                }
                else
                {
                    update_word = word.Word;
                }
                // This returns true whenever the label differs, even if the user answers No. In
                // that case the caller queues nothing, and the edit is left out: update_word goes
                // back to the current word.
                return true;
            }
            return false;
        }

        private void UniqueSdiMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Queues an add request for the clicked row's word with the unique-SDI flag
                // inverted and rate 0, and sets ToggleIsUniqueSDI on the word; the word's own
                // IsUniqueSDI is not changed here.
                if (sender.GetType() == typeof(MenuItem))
                {
                    MenuItem menuItem = (MenuItem)sender;
                    var dataContextType = menuItem.DataContext.GetType();
                    if (dataContextType == typeof(A429Word))
                    {
                        var word = (A429Word)menuItem.DataContext;
                        word.ToggleIsUniqueSDI = true;
                        var add_remove = new Interface_A429Word();
                        add_remove.Word = word.Word;
                        add_remove.Rate = 0;
                        add_remove.Parity = word.Parity;
                        add_remove.IsUniqueSdi = !word.IsUniqueSDI;
                        word.ViewModel.A429WordsToAdd.Add(add_remove);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("error toggling unique sdi property\n" + ex.Message);
            }
        }
        private void RemoveWordMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Queues a remove request for the word behind the clicked row at rate 0; the row
                // stays in ActiveWords until it is cleared.
                if (sender.GetType() == typeof(MenuItem))
                {
                    MenuItem menuItem = (MenuItem)sender;
                    var dataContextType = menuItem.DataContext.GetType();
                    if (dataContextType == typeof(A429Word))
                    {
                        var word = (A429Word)menuItem.DataContext;
                        var add_remove = new Interface_A429Word();
                        add_remove.Word = word.Word;
                        add_remove.Rate = 0;
                        add_remove.Parity = word.Parity;
                        add_remove.IsUniqueSdi = word.IsUniqueSDI;
                        word.ViewModel.A429WordsToRemove.Add(add_remove);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("error removing this word\n" + ex.Message);
            }
        }
    }
}
