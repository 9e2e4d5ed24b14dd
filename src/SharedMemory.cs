/*
 * Keeps an in-memory image of raw 64-bit words built from XML interface definitions. A payload
 * element is split into index slots, each slot gets its own MemoryLocation, and the parameter
 * elements under a slot become MemoryParameters made of bit fields inside that word.
 * SetMemoryPayload copies received bytes into the locations, and each parameter's Value then
 * decodes its fields from the shared word. SetMemoryParameterValue goes the other way, and
 * GetMemoryPayload rebuilds the byte array from the locations. Parameters whose names match the
 * upper-case pattern are kept in one shared list, so defining the same name again moves or updates
 * the existing object. The payload, index and parameter definition setters record parse errors in
 * IcdFault instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Windows.Controls;
using System.Timers;
using FTD2XX_NET;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Owns the registries: MemoryLocations holds every location made through
    /// AddNew_MemoryLocation, including those made for payload indexes, while MemoryParameters
    /// holds only parameters with a well-known name.
    /// </summary>
    public class SharedMemory
    {
        public List<MemoryLocation> MemoryLocations = new List<MemoryLocation>();
        /// <summary>
        /// Parameters without a well-known name are kept only in their location's Parameters list
        /// and in whatever the caller keeps of the returned object.
        /// </summary>
        public List<MemoryParameter> MemoryParameters = new List<MemoryParameter>();
        public List<MemoryPayload> MemoryPayloads = new List<MemoryPayload>();

        public MemoryLocation AddNew_MemoryLocation(object origin)
        {
            // The index is the list count before adding, so it equals the location's position in
            // MemoryLocations: the first location gets 0, the next 1.
            MemoryLocation memLoc = new MemoryLocation(origin, MemoryLocations.Count);
            MemoryLocations.Add(memLoc);
            return memLoc;
        }

        /// <summary>
        /// Returns null when the element has no name attribute, so unnamed parameters are never
        /// created here. A name already registered as well known is rebound to mem_ instead of
        /// duplicated, whatever location it was on; any other name gets a fresh parameter.
        /// </summary>
        public MemoryParameter AddNew_MemoryParameter(MemoryLocation mem_, XElement par_)
        {
            if (par_.Attribute("name") != null)
            {
                string par_name = par_.Attribute("name").Value;
                if (MemoryParameters.Any(pred => (pred.Name == par_name && pred.IsWellKnownName)))
                {
                    MemoryParameter memPar = MemoryParameters.First(pred => (pred.Name == par_name && pred.IsWellKnownName));
                    // Detaches the parameter from its old location first. Memory is assigned
                    // before XmlDefinition because the definition setter writes any value
                    // attribute into Memory, so that value lands in the new location.
                    memPar.Memory.Parameters.Remove(memPar);
                    memPar.Memory = mem_;
                    memPar.XmlDefinition = par_;
                    mem_.Parameters.Add(memPar);
                    return memPar;
                }
                else
                {
                    MemoryParameter memPar = new MemoryParameter(mem_, par_);
                    // The constructor has already added the parameter to mem_.Parameters. Only
                    // well-known names are registered, so each later definition with the same
                    // non-matching name creates a separate object.
                    if (memPar.IsWellKnownName)
                    {
                        MemoryParameters.Add(memPar);
                    }
                    return memPar;
                }

            }
            return null;
        }

        /// <summary>
        /// Builds a 32-bit definition starting at bit 1 from the arguments and runs it through the
        /// normal definition setter. Unlike the XElement overload, a match here also needs the same
        /// location Origin, and a match only gets its definition replaced: it stays on its current
        /// location and mem_ is not used.
        /// </summary>
        public MemoryParameter AddNew_MemoryParameter(MemoryLocation mem_, string name_, double resolution_, bool is_signed_, string units_)
        {
            XElement par = new XElement("parameter");
            par.Add(new XAttribute("name", name_));
            par.Add(new XAttribute("bit", 1));
            par.Add(new XAttribute("length", 32));
            par.Add(new XAttribute("resolution", resolution_));
            par.Add(new XAttribute("signed", is_signed_));
            par.Add(new XAttribute("units", units_));
            if (MemoryParameters.Any(pred => pred.Name == name_ && pred.IsWellKnownName && pred.Memory.Origin == mem_.Origin))
            {
                MemoryParameter memPar = MemoryParameters.First(pred => pred.Name == name_ && pred.IsWellKnownName && pred.Memory.Origin == mem_.Origin);
                memPar.XmlDefinition = par;
                return memPar;
            }
            else
            {
                MemoryParameter memPar = new MemoryParameter(mem_, par);
                if (memPar.IsWellKnownName)
                {
                    MemoryParameters.Add(memPar);
                }
                return memPar;
            }
        }
        
        /// <summary>
        /// Returns null unless the element is named payload. Each index child gets a new location
        /// with the payload's origin, so two indexes never share a location, and the parameter
        /// children of an index are attached to that index's location.
        /// </summary>
        public MemoryPayload AddNew_MemoryPayload(object origin, XElement payload)
        {
            if (payload.Name == "payload")
            {
                MemoryPayload memPay = new MemoryPayload(origin, payload);
                if (memPay != null)
                {
                    foreach (XElement index in payload.Elements("index"))
                    {
                        MemoryPayload.PayloadIndex payIndex = new MemoryPayload.PayloadIndex(AddNew_MemoryLocation(origin), index);
                        memPay.PayloadIndexes.Add(payIndex);
                        if (payIndex.IsFixed)
                            payIndex.Memory.SetMemoryLocation(payIndex, payIndex.Fixed, DateTimeOffset.UtcNow);
                        foreach(XElement parameter in index.Elements("parameter"))
                        {
                            // The result is ignored: an unnamed parameter child yields null and is
                            // dropped, while one whose definition failed is still attached with
                            // IcdFault set.
                            AddNew_MemoryParameter(payIndex.Memory, parameter);
                        }
                    }
                    return memPay;
                }
            }
            return null;
        }

        /// <summary>
        /// Describes one payload layout: Length is the total byte count and each PayloadIndex maps
        /// a byte range onto one memory location.
        /// </summary>
        public class MemoryPayload
        {
            private XElement xmlDefinition;
            /// <summary>
            /// Null after a definition parses; otherwise the error message followed by the
            /// element's text.
            /// </summary>
            public string IcdFault;
            public List<PayloadIndex> PayloadIndexes = new List<PayloadIndex>();

            public MemoryPayload(object origin_, XElement xmlDef)
            {
                Origin = origin_;
                XmlDefinition = xmlDef;
            }
            public string Name { get; set; }
            public uint Length { get; set; }
            public DateTimeOffset Time { get; set; }

            /// <summary>
            /// For each index, copies the smaller of 8 and the index Length bytes starting at the
            /// zero-based Index; bytes past the end of payload_ stay zero. BitConverter uses the
            /// machine byte order, so on a little-endian host the first byte is least significant:
            /// Index 2, Length 2 with 0x34 and 0x12 at offsets 2 and 3 stores 0x1234.
            /// </summary>
            public void SetMemoryPayload(object setter_, byte[] payload_, DateTimeOffset time_)
            {
                Time = time_;
                foreach(PayloadIndex pi in PayloadIndexes)
                {
                    // A fresh zeroed buffer per index keeps bytes beyond the index Length at zero,
                    // so a stored value never carries bytes from a neighbouring index.
                    byte[] mem = new byte[8];
                    for (int i = 0; i < 8 && i < pi.Length; i++)
                    {
                        int index = ((int)pi.Index + i);
                        if (index < payload_.Count())
                        {
                            mem[i] = payload_[index];
                        }
                    }
                    pi.Memory.SetMemoryLocation(setter_, BitConverter.ToInt64(mem, 0), time_);
                }
            }
            /// <summary>
            /// Writes the low pi.Length bytes of each location into a Length-byte array at its
            /// Index, reversing SetMemoryPayload. Bytes covered by no index stay zero, bytes beyond
            /// Length are dropped, and where indexes overlap the later one in PayloadIndexes wins.
            /// </summary>
            public byte[] GetMemoryPayload()
            {
                byte[] payload = new byte[Length];
                foreach(PayloadIndex pi in PayloadIndexes)
                {
                    byte[] mem = BitConverter.GetBytes(pi.Memory.Memory);

                    for (int i = 0; i < pi.Length && i < 8; i++)
                    {
                        int index = ((int)pi.Index + i);
                        if (index < Length)
                        {
                            payload[index] = mem[i];
                        }
                    }
                }
                return payload;
            }
            public object Origin { get; }
            public XElement XmlDefinition
            {
                get
                {
                    return xmlDefinition;
                }
                set
                {
                    // Name and Length are parsed in order and keep any value assigned before a
                    // failure. A missing length attribute leaves Length unchanged, which is zero
                    // for a new payload.
                    try
                    {
                        if (value.Attribute("name") != null)
                        {
                            Name = value.Attribute("name").Value;
                        }
                        if (value.Attribute("length") != null)
                        {
                            Length = Convert.ToUInt32(Utilities.PythonValueConverter(value.Attribute("length").Value));
                        }
                        xmlDefinition = value;
                        IcdFault = null;
                    }
                    catch (Exception ex)
                    {
                        IcdFault = "Error: " + ex.Message + "\n" + value.ToString() + "\n";
                        xmlDefinition = null;
                    }
                }
            }
            /// <summary>
            /// Maps a byte range of a payload onto one location. The length and start attributes
            /// are required and fixed is optional.
            /// </summary>
            public class PayloadIndex
            {
                private XElement xmlDefinition;
                public string IcdFault;

                public PayloadIndex(MemoryLocation memory_, XElement index_)
                {
                    Memory = memory_;
                    Fixed = 0;
                    IsFixed = false;
                    XmlDefinition = index_;
                }
                public MemoryLocation Memory { get; set; }
                public uint Index { get; set; }
                public uint Length { get; set; }
                public string Name { get; set; }
                public long Fixed { get; set; }
                public bool IsFixed { get; set; }
                public XElement XmlDefinition
                {
                    get
                    {
                        return xmlDefinition;
                    }
                    set
                    {
                        // Because fixed is read before start, a definition without start can still
                        // leave IsFixed true while IcdFault is set.
                        try
                        {
                            if (value.Attribute("name") != null)
                            {
                                Name = value.Attribute("name").Value;
                            }
                            if (value.Attribute("length") != null)
                            {
                                Length = Convert.ToUInt32(Utilities.PythonValueConverter(value.Attribute("length").Value));
                            }
                            else
                            {
                                // Throwing routes the missing attribute into IcdFault through the
                                // catch below.
                                throw new Exception("payload index requires a 'length' attribute");
                            }
                            if (value.Attribute("fixed") != null)
                            {
                                Fixed = Convert.ToInt64(Utilities.PythonValueConverter(value.Attribute("fixed").Value));
                                IsFixed = true;
                            }
                            if (value.Attribute("start") != null)
                            {
                                // The XML start is one-based and Index is zero-based, so start 1
                                // gives Index 0.
                                Index = Convert.ToUInt32(Utilities.PythonValueConverter(value.Attribute("start").Value))-1;
                            }
                            else
                            {
                                throw new Exception("payload index requires a 'start' attribute");
                            }

                            xmlDefinition = value;
                            IcdFault = null;
                        }
                        catch (Exception ex)
                        {
                            IcdFault = "Error: " + ex.Message + "\n" + value.ToString() + "\n";
                            xmlDefinition = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One raw 64-bit word shared by every parameter in Parameters. Each write replaces the
        /// whole word and records the writer and the time.
        /// </summary>
        public class MemoryLocation
        {
            private int index;
            private long memory;
            private DateTimeOffset time;
            private object setter;

            public List<MemoryParameter> Parameters = new List<MemoryParameter>();
            public MemoryLocation(object origin_, int index_)
            {
                memory = 0;
                Parameters = new List<MemoryParameter>();
                Origin = origin_;
                index = index_;
            }
            /// <summary>
            /// Replaces the whole word. Callers that change only part of it, such as
            /// SetMemoryParameterValue, read Memory first and merge their bits in.
            /// </summary>
            public void SetMemoryLocation(object setter_, long value_, DateTimeOffset time_)
            {
                setter = setter_;
                memory = value_;
                time = time_;
            }
            /// <summary>
            /// Copies definitions only: the new location starts at zero with no setter or time,
            /// unless a copied definition has a value attribute, which the parameter constructor
            /// writes straight in.
            /// </summary>
            public MemoryLocation Clone(object origin_, int index_)
            {
                MemoryLocation memory = new MemoryLocation(origin_, index_);
                foreach (MemoryParameter par in Parameters)
                {
                    // The clones are not added to any SharedMemory list. The constructor adds each
                    // one to the new location.
                    new MemoryParameter(memory, par.XmlDefinition);
                }
                return memory;
            }
            public int Index
            {
                get
                {
                    return index;
                }
            }
            public long Memory
            {
                get
                {
                    return memory;
                }
            }
            public DateTimeOffset Time
            {
                get
                {
                    return time;
                }
            }
            public object Setter
            {
                get
                {
                    return setter;
                }
            }
            public object Origin { get; }
        }

        /// <summary>
        /// Reads and writes one value packed into its location's 64-bit word through one or more
        /// bit fields. Fields stay ordered by ascending Bit; the decoder sums every field and the
        /// encoder fills them from the highest Bit down.
        /// </summary>
        public class MemoryParameter
        {
            private XElement xmlDefinition;
            public string IcdFault;
            public List<Field> Fields = new List<Field>();
            public List<Enumeration> Enumerations = new List<Enumeration>();

            public MemoryParameter(MemoryLocation mem_, XElement par_)
            {
                // Memory must be set before XmlDefinition, since the setter can write a value
                // attribute into Memory. The parameter then adds itself to the location even if
                // its definition failed.
                Memory = mem_;
                XmlDefinition = par_;
                Memory.Parameters.Add(this);
            }
            public XElement XmlDefinition
            {
                get
                {
                    return xmlDefinition;
                }
                set
                {
                    // Rebuilds name, encoding, units, format, fields and enumerations from the
                    // element. On failure XmlDefinition reads back null, but properties assigned
                    // before the throw, and partly rebuilt lists, remain.
                    try
                    {
                        if (value.Attribute("name") != null)
                        {
                            Name = value.Attribute("name").Value;
                        }
                        else
                        {
                            // The generated name is the last 12 characters of a GUID. Its
                            // lowercase prefix before the underscore keeps it from matching the
                            // well-known pattern below.
                            Name = "parameter_"+Guid.NewGuid().ToString().Substring(24);
                        }
                        // The match is a search, not anchored: any upper-case token containing an
                        // underscore, such as ENGINE_RPM or MOTOR_2, counts unless a '(' directly
                        // follows it. Without IgnoreCase, engine_rpm is not well known.
                        Match mat = Regex.Match(Name, @"\b[A-Z0-9]+_[A-Z0-9_,\[\]]*[A-Z0-9_\[\]]+\b(?!\()", RegexOptions.Compiled);
                        IsWellKnownName = mat.Success;
                        if (value.Attribute("encoding") != null)
                        {
                            // Only the exact strings UTF-7 and UTF-8 select a text encoding; any
                            // other value, or no attribute, means numeric.
                            if (value.Attribute("encoding").Value == "UTF-7")
                            {
                                Encoding = EncodingType.UTF_7;
                            }
                            else if (value.Attribute("encoding").Value == "UTF-8")
                            {
                                Encoding = EncodingType.UTF_8;
                            }
                            else
                            {
                                Encoding = EncodingType.None;
                            }
                        }
                        else
                        {
                            Encoding = EncodingType.None;
                        }
                        if (value.Attribute("units") != null)
                        {
                            Units = value.Attribute("units").Value;
                        }
                        else
                        {
                            Units = "";
                        }
                        if (value.Attribute("format") != null)
                        {
                            Format = value.Attribute("format").Value;
                        }
                        else
                        {
                            Format = "";
                        }
                        IsInteger = true;
                        Fields.Clear();
                        // With no field children, the parameter element itself describes one
                        // field. Bit defaults to 1, index to 0.0 and factor to 1.0. Length is
                        // required, since reading a missing one throws and lands in IcdFault.
                        // Signed is copied only when it is exactly True.
                        if (value.Elements("field").Count() == 0)
                        {
                            XElement field = new XElement("field");
                            if (value.Attribute("bit") == null)
                            {
                                field.Add(new XAttribute("bit", "1"));
                            }
                            else
                            {
                                field.Add(new XAttribute("bit", value.Attribute("bit").Value));
                            }
                            field.Add(new XAttribute("length", value.Attribute("length").Value));
                            if (value.Attribute("resolution") != null)
                            {
                                field.Add(new XAttribute("resolution", value.Attribute("resolution").Value));
                            }
                            if (value.Attribute("signed") != null)
                            {
                                if (value.Attribute("signed").Value == "True")
                                {
                                    field.Add(new XAttribute("signed", "True"));
                                }
                            }
                            if (value.Attribute("index") == null)
                            {
                                field.Add(new XAttribute("index", "0.0"));
                            }
                            else
                            {
                                field.Add(new XAttribute("index", value.Attribute("index").Value));
                            }
                            if (value.Attribute("factor") == null)
                            {
                                field.Add(new XAttribute("factor", "1.0"));
                            }
                            else
                            {
                                field.Add(new XAttribute("factor", value.Attribute("factor").Value));
                            }
                            Field fie = new Field(field);
                            // IsInteger ends true only if every field has a resolution of exactly
                            // 1.
                            if (fie.Resolution != 1)
                            {
                                IsInteger = false;
                            }
                            Fields.Add(fie);
                        }
                        // Runs only when explicit field children exist, because the path above
                        // needs a count of zero.
                        foreach (XElement field in value.Elements("field"))
                        {
                            Field fie = new Field(field);
                            if (fie.Resolution != 1)
                            {
                                IsInteger = false;
                            }
                            Fields.Add(fie);
                        }

                        // Sorting by Bit is what lets the encoder walk from the last field, the
                        // highest bits, down to the first.
                        Fields = Fields.OrderBy(o => o.Bit).ToList();

                        Enumerations.Clear();
                        foreach (XElement en in value.Elements("enum"))
                        {
                            Enumerations.Add(new Enumeration(en));
                        }

                        // A value attribute is written into the location at once, using the fields
                        // just built, which is why this comes after them.
                        if (value.Attribute("value") != null)
                        {
                            SetMemoryParameterValueString(this, value.Attribute("value").Value, DateTimeOffset.UtcNow);
                        }

                        xmlDefinition = value;
                        IcdFault = null;

                    }
                    catch (Exception ex)
                    {
                        IcdFault = "Error: " + ex.Message + "\n" + value.ToString() + "\n";
                        xmlDefinition = null;
                    }
                }
            }

            public bool IsWellKnownName { get; set; }

            /// <summary>
            /// For numeric encoding, compares within one step of the finest field resolution,
            /// strictly: with resolution 0.5 and Value 10.0, 10.3 is equal but 10.5 is not.
            /// Non-numeric arguments and parameters with no fields compare unequal. For text
            /// encodings the string forms are compared.
            /// </summary>
            public bool IsEqualTo(object value_)
            {
                if (Encoding == EncodingType.None)
                {
                    if ((value_ is double) || (value_ is float) || (value_ is byte) || (value_ is sbyte) || (value_ is short) || 
                        (value_ is ushort) || (value_ is int) || (value_ is uint) || (value_ is long) || (value_ is ulong) ||
                        (value_ is decimal))
                    {
                        if(Fields.Count == 0)
                        {
                            return false;
                        }
                        double valD = Convert.ToDouble(value_);
                        double resD = Fields[0].Resolution;
                        for (int i = 1; i < Fields.Count; i++)
                        {
                            if (Fields[i].Resolution < resD)
                            {
                                resD = Fields[i].Resolution;
                            }
                        }

                        object comp = this.Value;
                        if ((comp is double) || (comp is float) || (comp is byte) || (comp is sbyte) || (comp is short) ||
                            (comp is ushort) || (comp is int) || (comp is uint) || (comp is long) || (comp is ulong) ||
                            (comp is decimal))
                        {
                            double compD = Convert.ToDouble(comp);
                            return (compD < (valD + resD)) && (compD > (valD - resD));
                        }
                    }
                    return false;
                }
                else if (Encoding == EncodingType.UTF_7 || Encoding == EncodingType.UTF_8)
                {
                    return (value_.ToString() == this.Value.ToString());
                }
                return false;
            }
            /// <summary>
            /// An argument that is neither numeric under no encoding nor a string under a text
            /// encoding is ignored without a write. The numeric path starts from the current word,
            /// so bits outside this parameter's fields keep their values.
            /// </summary>
            public void SetMemoryParameterValue(object setter_, object value_, DateTimeOffset time_)
            {
                if (Encoding == EncodingType.None)
                {
                    if ((value_ is double) || (value_ is float) || (value_ is byte) || (value_ is sbyte) || (value_ is short) ||
                        (value_ is ushort) || (value_ is int) || (value_ is uint) || (value_ is long) || (value_ is ulong) ||
                        (value_ is decimal))
                    {
                        double val = Convert.ToDouble(value_);
                        long mem = Memory.Memory;
                        // Example with a low field at bit 1, length 8, resolution 1 and a high
                        // field at bit 9, length 8, resolution 256: writing 1000 stores 3 in the
                        // high field (3.9 truncated), leaves 232 for the low field, and gives the
                        // word 0x03E8.
                        for (int i = Fields.Count - 1; i >= 0; i--)
                        {
                            Field fie = Fields[i];
                            long highBitMask1 = 1L << ((int)fie.Length - 1);
                            // Largest encodable value: (2^Length − 1) × Resolution unsigned, or
                            // (2^(Length−1) − 1) × Resolution signed. For Length 8 and Resolution
                            // 0.5 these are 127.5 and 63.5.
                            double lim1 = ((highBitMask1*2) - 1) * fie.Resolution;
                            if (fie.IsSigned)
                            {
                                lim1 = ((highBitMask1) - 1) * fie.Resolution;
                            }
                            // Inverts the decoding raw × Resolution ÷ Factor − Index, with the
                            // division by resolution done below. The result is then clamped to the
                            // limit and to 0, or to −limit when signed.
                            double val1 = (val + fie.Index) * fie.Factor;
                            if (lim1 < val1)
                            {
                                val1 = lim1;
                            }
                            if (fie.IsSigned)
                            {
                                if (val1 < lim1 * -1)
                                {
                                    val1 = lim1 * -1;
                                }
                            }
                            else
                            {
                                if (val1 < 0)
                                {
                                    val1 = 0;
                                }
                            }

                            // The cast truncates toward zero, so a value between two steps rounds
                            // down in magnitude. For example, 2.9 at resolution 1 stores 2. A value
                            // that is a whole number of steps, to within rounding noise, stores
                            // that step: 0.3 at resolution 0.1 stores 3.
                            double steps1 = val1 / fie.Resolution;
                            long val1L = (long)(Math.Abs(steps1 - Math.Round(steps1)) < 1e-6 ? Math.Round(steps1) : steps1);
                            long trueMask1 = -1;
                            // A logical shift of all ones leaves just the low Length bits set:
                            // Length 12 gives 0xFFF.
                            trueMask1 = (long)((ulong)trueMask1 >> (64 - (int)fie.Length)); 
                            long mem1 = 0;
                            if (fie.IsSigned)
                            {
                                // A pattern equal to only the sign bit is written as zero.
                                if ((val1L & trueMask1) == highBitMask1)
                                {
                                    mem1 = 0;
                                }
                                else
                                {
                                    mem1 = (val1L & trueMask1);
                                }
                            }
                            else if (val1L > trueMask1)
                            {
                                mem1 = trueMask1;
                            }
                            else
                            {
                                mem1 = (val1L & trueMask1);
                            }
                            // Shifting by Bit − 1 puts the field in place; the inverted, shifted
                            // mask then clears only that field's bits before the merge.
                            mem1 <<= ((int)fie.Bit - 1);

                            trueMask1 = ~((trueMask1) << ((int)fie.Bit - 1));
                            mem = mem & trueMask1;
                            mem = mem | mem1;

                            // Subtracts this field's decoded share, raw × resolution ÷ factor −
                            // index, so the next lower field encodes the remainder.
                            val -= (((double)val1L * fie.Resolution) / fie.Factor) - fie.Index;
                        }
                        Memory.SetMemoryLocation(setter_, mem, time_);
                    }
                }
                else if (Encoding == EncodingType.UTF_7 || Encoding == EncodingType.UTF_8)
                {
                    // Text is encoded, padded or cut to eight bytes, and only the first field is
                    // used. For example, UTF-8 "AB" into bit 1, length 16 stores 0x4241 on a
                    // little-endian host, and bytes beyond the field's length are masked off.
                    if (value_.GetType() == typeof(string))
                    {
                        byte[] utf = null;
                        if (Encoding == EncodingType.UTF_7)
                        {
                            utf = System.Text.Encoding.UTF7.GetBytes((string)value_);
                        }
                        else
                        {
                            utf = System.Text.Encoding.UTF8.GetBytes((string)value_);
                        }
                        Array.Resize(ref utf, 8);
                        long val = BitConverter.ToInt64(utf, 0);

                        long mem = Memory.Memory;
                        if (Fields.Count > 0)
                        {
                            Field fie = Fields[0];
                            long trueMask1 = -1;
                            trueMask1 = (long)((ulong)trueMask1 >> (64 - (int)fie.Length));
                            val &= trueMask1;
                            val <<= ((int)fie.Bit - 1);

                            trueMask1 = ~((trueMask1) << ((int)fie.Bit - 1));
                            mem = mem & trueMask1;
                            mem = mem | val;
                            Memory.SetMemoryLocation(setter_, mem, time_);
                        }
                    }
                }
            }

            /// <summary>
            /// For numeric encoding, an exact enumeration description is first replaced by its
            /// number, so "ON" with an enum of value 1 writes 1. Other strings go through
            /// Utilities.PythonValueConverter, and a non-numeric result leaves memory unchanged.
            /// Text encodings store the string as given.
            /// </summary>
            public void SetMemoryParameterValueString(object setter_, string value_, DateTimeOffset time_)
            {
                string val = value_;
                if (Encoding == EncodingType.None)
                {
                    if (Enumerations.Any(pred => pred.Description == value_))
                    {
                        Enumeration enm = Enumerations.First(pred => pred.Description == value_);
                        val = enm.Value.ToString();
                    }
                    SetMemoryParameterValue(setter_, Utilities.PythonValueConverter(val), time_);
                }
                else if (Encoding == EncodingType.UTF_7 || Encoding == EncodingType.UTF_8)
                {
                    SetMemoryParameterValue(setter_, val, time_);
                }
            }

            /// <summary>
            /// Decodes each field as raw × Resolution ÷ Factor − Index and sums them, giving a
            /// double for numeric encoding. For text encodings the fields' raw bits are added,
            /// turned into eight bytes and decoded with NUL characters removed. An unknown encoding
            /// gives null.
            /// </summary>
            public object Value
            {
                get
                {
                    if (Encoding == EncodingType.None)
                    {
                        double ret = 0;
                        long mem = Memory.Memory;
                        foreach (Field fie in Fields)
                        {
                            // Casting through ulong makes the shift logical, so bits above the
                            // field never pick up sign copies before masking.
                            long res = (long)((ulong)mem >> ((int)fie.Bit - 1));
                            long highBitMask = 1L << ((int)fie.Length - 1);
                            long trueMask = -1;
                            trueMask = (long)((ulong)trueMask >> (64 - (int)fie.Length));
                            res = trueMask & res;
                            // A signed field with its top bit set is sign-extended: length 8, raw
                            // 0xFF and resolution 0.5 give −0.5.
                            if (fie.IsSigned && ((res & highBitMask) == highBitMask))
                            {
                                res |= ~trueMask;
                            }
                            double val2 = (((double)res * fie.Resolution) / fie.Factor) - fie.Index;
                            ret += val2;
                        }
                        return ret;
                    }
                    else if (Encoding == EncodingType.UTF_7 || Encoding == EncodingType.UTF_8)
                    {
                        long val = 0;
                        long mem = Memory.Memory;
                        foreach (Field fie in Fields)
                        {
                            long res = (long)((ulong)mem >> ((int)fie.Bit - 1));
                            long trueMask = -1;
                            trueMask = (long)((ulong)trueMask >> (64 - (int)fie.Length));
                            res &= trueMask;
                            val += res;
                        }
                        byte[] res1 = BitConverter.GetBytes(val);
                        if (Encoding == EncodingType.UTF_7)
                        {
                            return System.Text.Encoding.UTF7.GetString(res1).Replace("\0","");
                        }
                        else
                        {
                            return System.Text.Encoding.UTF8.GetString(res1).Replace("\0", "");
                        }
                    }
                    return null;
                }
            }
            /// <summary>
            /// Strings pass through unchanged. Numbers are converted to long, which rounds to
            /// nearest with ties to even, and shown as a matching enumeration's description.
            /// Otherwise a set Format formats that rounded long, and with no format the double's
            /// own text is returned, so 2.5 shows as 2.5 but matches an enum of value 2.
            /// </summary>
            public string ValueString
            {
                get
                {
                    object res = Value;
                    if (res == null)
                    {
                        return null;
                    }
                    else if (res.GetType() == typeof(string))
                    {
                        return (string)res;
                    }
                    else
                    {
                        long enum_ = Convert.ToInt64(res);
                        if (Enumerations.Any(pred => pred.Value == enum_))
                        {
                            Enumeration enu = Enumerations.First(pred => pred.Value == enum_);
                            return enu.Description;
                        }
                    }
                    if (Format != "")
                    {
                        return String.Format(Format,Convert.ToInt64(res));
                    }
                    return res.ToString();
                }
            }
            public MemoryLocation Memory { get; set; }
            public string Name { get; set; }
            public bool IsInteger { get; set; }
            public string Units { get; set; }
            public string Format { get; set; }
            public EncodingType Encoding { get; set; }
            /// <summary>
            /// The setter writes any missing defaults back into the XElement itself: bit 1,
            /// resolution 1.0, signed False, index 0.0, factor 1.0. Bit and length are parsed with
            /// Convert directly rather than Utilities.PythonValueConverter, and a missing length
            /// throws out of this setter.
            /// </summary>
            public class Field
            {
                private XElement xmlDefinition;
                public Field(XElement field_)
                {
                    XmlDefinition = field_;
                }
                public XElement XmlDefinition
                {
                    get
                    {
                        return xmlDefinition;
                    }
                    set
                    {
                        if (value.Attribute("bit") == null)
                        {
                            value.Add(new XAttribute("bit", "1"));
                        }
                        Bit = Convert.ToUInt32(value.Attribute("bit").Value);
                        Length = Convert.ToUInt32(value.Attribute("length").Value);
                        if (value.Attribute("resolution") == null)
                        {
                            value.Add(new XAttribute("resolution", "1.0"));
                        }
                        Resolution = Convert.ToDouble(value.Attribute("resolution").Value);
                        if (value.Attribute("signed") == null)
                        {
                            value.Add(new XAttribute("signed", "False"));
                        }
                        IsSigned = value.Attribute("signed").Value == "True";
                        if (value.Attribute("index") == null)
                        {
                            value.Add(new XAttribute("index", "0.0"));
                        }
                        Index = Convert.ToDouble(value.Attribute("index").Value);
                        if (value.Attribute("factor") == null)
                        {
                            value.Add(new XAttribute("factor", "1.0"));
                        }
                        Factor = Convert.ToDouble(value.Attribute("factor").Value);
                        xmlDefinition = value;
                    }
                }
                /// <summary>
                /// One-based bit position: bit 1 is the least significant bit of the word.
                /// </summary>
                public uint Bit { get; set; }
                public uint Length { get; set; }
                public double Resolution { get; set; }
                public double Index { get; set; }
                public double Factor { get; set; }
                public bool IsSigned { get; set; }
            }
            /// <summary>
            /// Maps a numeric value to a description. Both desc and value are required; when built
            /// inside the parameter setter, a missing one throws there and is recorded in that
            /// parameter's IcdFault.
            /// </summary>
            public class Enumeration
            {
                private XElement xmlDefinition;

                public Enumeration(XElement enum_)
                {
                    XmlDefinition = enum_;
                }
                public XElement XmlDefinition
                {
                    get
                    {
                        return xmlDefinition;
                    }
                    set
                    {
                        Description = value.Attribute("desc").Value;
                        Value = Convert.ToInt64(Utilities.PythonValueConverter(value.Attribute("value").Value));
                        xmlDefinition = value;
                    }
                }
                public string Description { get; set; }
                public long Value { get; set; }
            }
            /// <summary>
            /// None selects numeric field decoding; the UTF values select text stored in the word's
            /// bytes.
            /// </summary>
            public enum EncodingType
            {
                None,
                UTF_7,
                UTF_8
            }
        }
        /// <summary>
        /// Holds a timestamp and a value; only Time has a setter.
        /// </summary>
        public class PlotPoint
        {
            public DateTimeOffset Time { get; set; }
            public double Value { get; }
            public PlotPoint()
            {

            }
        }
    }
}
