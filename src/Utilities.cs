/*
 * Static helpers shared by the panel. They include a parser that turns Python-style literal text
 * into .NET values, and a reflection dispatcher that uses it to call a named method from a command
 * string. The rest cover FTDI device listing with COM port names, two readers that pick a bus
 * element out of an ICD XML file, a file picker, and a row-color chooser persisted in settings.
 * Command runs each argument through PythonValueConverter and then narrows it to the target
 * parameter type. The parser, dispatcher, FTDI and ICD helpers turn their failures into return
 * values or message boxes instead of throwing.
 */
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using System.Reflection;

namespace S2309_DATA_PANEL
{
    public static class Utilities
    {
        /// <summary>
        /// Tests the trimmed text in a fixed order: booleans, 64-bit integer, double, quoted
        /// string, then 0b, 0o and 0x prefixes. For example, "42" gives long 42, "2.5" gives double
        /// 2.5, "'ab'" gives "ab", "0b101" gives 5, "0o17" gives 15 and "0x1F" gives 31, the last
        /// three as UInt64. Anything else, or a prefix followed by invalid digits, returns null.
        /// </summary>
        public static object PythonValueConverter(string input)
        {
            try
            {
                string str = input.Trim();

                if (str == "True")
                {
                    return true;
                }

                if (str == "False")
                {
                    return false;
                }

                long intVal = 0;
                // Integer parsing comes first, so "42" comes back as long, not double.
                if (Int64.TryParse(str, out intVal))
                {
                    return intVal;
                }

                double dblVal = 0;
                // Double.TryParse uses the current culture and also accepts exponents, so "1e3"
                // becomes 1000.0.
                if (Double.TryParse(str, out dblVal))
                {
                    return dblVal;
                }

                // The length check stops a lone quote character from matching as both the opening
                // and the closing quote.
                if (str.StartsWith("'") && str.EndsWith("'") && str.Length > 1)
                {
                    return str.Substring(1, str.Length - 2);
                }

                if (str.StartsWith("\"") && str.EndsWith("\"") && str.Length > 1)
                {
                    return str.Substring(1, str.Length - 2);
                }

                // Prefixed forms are reached only because neither numeric parse accepts letters
                // such as 'b' or 'x'. A bare "0x" fails the length check and returns null.
                if (str.StartsWith("0b")  && str.Length > 2)
                {
                    return Convert.ToUInt64(str.Substring(2), 2);
                }

                if (str.StartsWith("0o") && str.Length > 2)
                {
                    return Convert.ToUInt64("0" + str.Substring(2), 8);
                }

                if (str.StartsWith("0x") && str.Length > 2)
                {
                    return Convert.ToUInt64(str.Substring(2), 16);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }




        /// <summary>
        /// Static, so the FTDI error message appears at most once per process.
        /// </summary>
        static bool findFtdiUsbDevicesFaultDisplayed = false;
        public static List<FTDI_Port> FindFtdiUsbDevices()
        {
            List<FTDI_Port> ports = new List<FTDI_Port>();

            try
            {
                FTDI ftdi = new FTDI();
                FTDI.FT_STATUS status = new FTDI.FT_STATUS();
                UInt32 devices = 0;

                // Determine the number of FTDI devices connected to the machine
                status = ftdi.GetNumberOfDevices(ref devices);
                // Check status
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    Console.WriteLine("log.Warn: Unable to access FTDI");
                    return ports;
                }
                // Allocate storage for device info list
                FTDI.FT_DEVICE_INFO_NODE[] devInfo = new FTDI.FT_DEVICE_INFO_NODE[devices];

                // Populate our device list
                status = ftdi.GetDeviceList(devInfo);
                // Check status
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    Console.WriteLine("log.Warn: Unable to access FTDI");
                    return ports;
                }
                foreach (FTDI.FT_DEVICE_INFO_NODE node in devInfo)
                {
                    // Open using the location ID of the device and check status
                    if ((status = ftdi.OpenByLocation(node.LocId)) == FTDI.FT_STATUS.FT_OK)
                    {
                        try
                        {
                            string com;
                            ftdi.GetCOMPort(out com);

                            // Devices that report no COM port name are left out of the result.
                            if (com != null && com.Length > 0)
                            {
                                FTDI_Port port = new FTDI_Port();
                                port.NodeComportName = com;
                                port.NodeDescription = node.Description.ToString();
                                port.NodeSerialNumber = node.SerialNumber.ToString();
                                ports.Add(port);
                            }
                        }
                        finally
                        {
                            // The same FTDI object is reused for every node, so it is closed after
                            // each one, even when reading the port name throws.
                            ftdi.Close();
                        }

                    }
                }
            }
            catch (Exception e)
            {
                if (!findFtdiUsbDevicesFaultDisplayed)
                {
                    MessageBox.Show("error finding FTDI ports\n" + e.Message);
                }
                findFtdiUsbDevicesFaultDisplayed = true;
            }

            return ports;
        }


        /*
         * Common use of command with parenthesis and arguments
         */
        public static string Command(Type method_class, object instance, string command)
        {
            try
            {
                // Dispatches text such as "Name(arg1, arg2)" to the public method Name on
                // method_class. A bare Enum.Field argument is looked up among the class's nested
                // enum types.
                System.Type[] local_nested_class_enums = method_class.GetNestedTypes();
                // A method name must come before '('. Text without one, or starting with '(',
                // falls through to the final null.
                if (command.IndexOf("(") > 0)
                {
                    string method_name = command.Substring(0, command.IndexOf("(")).Trim();
                    // Lookup is by name only, so overloaded methods make GetMethod throw. The
                    // catch turns that into an "ERROR: command error" reply.
                    MethodInfo method_info = method_class.GetMethod(method_name);
                    if (method_info != null)
                    {
                        ParameterInfo[] parameter_info_array = method_info.GetParameters();

                        // Takes the text between the first '(' and the last ')' and splits it at
                        // commas. For example, "Set(3, Mode.Fast)" gives "3" and " Mode.Fast".
                        List<string> split = (command.Substring(command.IndexOf("(") + 1, command.LastIndexOf(")") - command.IndexOf("(") - 1).Split(',').ToList());
                        // "Name()" splits into a single empty string, which is cleared here so the
                        // method is called with no arguments.
                        if ((split.Count == 1) && (split[0] == "")) { split.Clear(); }
                        object[] parameters = new object[split.Count()];

                        for (int i = 0; i < split.Count(); i++)
                        {
                            parameters[i] = PythonValueConverter(split[i]);

                            // Object parameters keep the converted value. Listed numeric and
                            // boolean types are re-parsed from the value's string form. For
                            // example, "0xFF" becomes 255 and then the byte 255, while "0x100"
                            // becomes 256 and gets a Byte error reply.
                            if (parameter_info_array[i].ParameterType.ToString() != "System.Object")
                            {
                                if (parameter_info_array[i].ParameterType == typeof(byte))
                                {
                                    // convert value to specific type
                                    byte u_byte_obj = 0;
                                    if (Byte.TryParse(parameters[i].ToString(), out u_byte_obj))
                                    {
                                        parameters[i] = u_byte_obj;
                                    }
                                    else
                                    {
                                        return "ERROR: argument '" + split[i] + "' [" + (i.ToString()) + "] does not parse to a Byte type";
                                    }
                                }
                                else if (parameter_info_array[i].ParameterType == typeof(UInt16))
                                {
                                    UInt16 u_uint16_obj = 0;
                                    if (UInt16.TryParse(parameters[i].ToString(), out u_uint16_obj))
                                    {
                                        parameters[i] = u_uint16_obj;
                                    }
                                    else
                                    {
                                        return "ERROR: argument '" + split[i] + "' [" + (i.ToString()) + "] does not parse to a UInt16 type";
                                    }
                                }
                                else if (parameter_info_array[i].ParameterType == typeof(Int16))
                                {
                                    Int16 i_int16_obj = 0;
                                    if (Int16.TryParse(parameters[i].ToString(), out i_int16_obj))
                                    {
                                        parameters[i] = i_int16_obj;
                                    }
                                    else
                                    {
                                        return "ERROR: argument '" + split[i] + "' [" + (i.ToString()) + "] does not parse to a Int16 type";
                                    }
                                }
                                else if (parameter_info_array[i].ParameterType == typeof(UInt32))
                                {
                                    UInt32 u_int32_obj = 0;
                                    if (UInt32.TryParse(parameters[i].ToString(), out u_int32_obj))
                                    {
                                        parameters[i] = u_int32_obj;
                                    }
                                    else
                                    {
                                        return "ERROR: argument '" + split[i] + "' [" + (i.ToString()) + "] does not parse to a UInt32 type";
                                    }

                                }
                                else if (parameter_info_array[i].ParameterType == typeof(Int32))
                                {
                                    Int32 i_int32_obj = 0;
                                    if (Int32.TryParse(parameters[i].ToString(), out i_int32_obj))
                                    {
                                        parameters[i] = i_int32_obj;
                                    }
                                    else
                                    {
                                        return "ERROR: argument '" + split[i] + "' [" + (i.ToString()) + "] does not parse to a Int32 type";
                                    }
                                }
                                else if (parameter_info_array[i].ParameterType == typeof(Boolean))
                                {
                                    Boolean b_boolean_obj = false;
                                    // True and False convert to values whose text Boolean.TryParse
                                    // accepts. "1" converts to the long 1, and its text "1" is
                                    // rejected.
                                    if (Boolean.TryParse(parameters[i].ToString(), out b_boolean_obj))
                                    {
                                        parameters[i] = b_boolean_obj;
                                    }
                                    else
                                    {
                                        return "ERROR: argument '" + split[i] + "' [" + (i.ToString()) + "] does not parse to a Boolean type";
                                    }
                                }
                            }

                            // test for Enum.Field
                            if (parameters[i] == null)
                            {
                                // "a, Enum.Field" leaves a space before the enum name.
                                split[i] = split[i].Trim();
                                // Only "Type.Field" text is tried. The enum type must be nested
                                // inside method_class, and an unmatched name leaves the argument
                                // null.
                                if (split[i].IndexOf(".") > 0)
                                {
                                    string command_enum = split[i].Substring(0, split[i].IndexOf("."));
                                    string command_enum_value = split[i].Substring(split[i].IndexOf(".") + 1);

                                    // we found a match for enum 'Enum_Name'
                                    if (local_nested_class_enums.Any(pred => (pred.Name == command_enum)))
                                    {
                                        Type enum_object = local_nested_class_enums.First(pred => (pred.Name == command_enum));
                                        if (enum_object.IsEnum)
                                        {
                                            foreach (FieldInfo fieldInfo in enum_object.GetFields())
                                            {
                                                // An enum's GetFields also returns its value__
                                                // field, whose type is the underlying integer rather
                                                // than the enum. This check skips it.
                                                if (fieldInfo.FieldType.IsEnum)
                                                {
                                                    if (command_enum_value == fieldInfo.Name)
                                                    {
                                                        // Supplies the member's underlying constant value,
                                                        // not an enum-typed object.
                                                        parameters[i] = fieldInfo.GetRawConstantValue();
                                                        break;
                                                    }
                                                }
                                            }

                                        }
                                    }


                                }
                            }
                        }

                        // Without an instance, one is built with the class's parameterless
                        // constructor before Invoke.
                        if (instance == null)
                        {
                            instance = Activator.CreateInstance(method_class);
                        }
                        var method_return_value = method_info.Invoke(instance, parameters);
                        // Methods returning void or null reply with an empty string rather than
                        // null.
                        if (method_return_value == null) { return ""; }
                        return method_return_value.ToString();
                    }
                }
            }
            catch (Exception err)
            {
                return "ERROR: command error - " + err.Message;
            }

            // Null means no method name was found or no public method has that name. This is
            // distinct from "" and from the "ERROR:" replies.
            return null;
        }






        /// <summary>
        /// Collects every element named node in the ICD, the root included. A single match is
        /// returned directly. Several matches let the user choose by their name attributes, and
        /// none yields a message and null. Load or attribute errors also end in a message and null.
        /// </summary>
        public static XElement GetXmlFromIcdPath(string path, string node, string port_name = "")
        {
            try
            {
                XElement S2101_Icd = XElement.Load(path);
                XElement match_toplevel_icd_node = null;

                List<XElement> match_toplevel_icd_node_list = S2101_Icd.DescendantsAndSelf(node).ToList();
                if (match_toplevel_icd_node_list.Count > 1)
                {
                    List<string> userspace = new List<string>();
                    foreach (XElement bus in match_toplevel_icd_node_list)
                    {
                        // A matching element without a name attribute throws here and ends in the
                        // error message.
                        userspace.Add(bus.Attribute("name").Value);
                    }

                    // if there is more than one matching node in this icd, we'll ask the user to choose
                    ChooseDialog dialog_win = new ChooseDialog(("choose for port " + port_name).Trim() + " ...", userspace);
                    // The main window is dimmed only while the modal chooser is open.
                    Application.Current.MainWindow.Opacity = .70;
                    dialog_win.ShowDialog();
                    Application.Current.MainWindow.Opacity = 1.0;
                    if (dialog_win.ChooseComboBox.SelectedIndex != -1)
                    {
                        match_toplevel_icd_node = match_toplevel_icd_node_list[dialog_win.ChooseComboBox.SelectedIndex];
                    }

                }
                else if (match_toplevel_icd_node_list.Count == 1)
                {
                    match_toplevel_icd_node = match_toplevel_icd_node_list[0];
                }

                // Zero matches and a closed chooser with no selection both end here.
                if (match_toplevel_icd_node == null)
                {
                    System.Windows.MessageBox.Show("this icd does not contain compatible <" + node + "/> types");
                }

                return match_toplevel_icd_node;
            }
            catch (Exception e)
            {
                MessageBox.Show("unable to process this icd because: \n" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first node element whose name attribute equals name. Unnamed elements are
        /// skipped, and any load error is swallowed, so both a missing match and a bad file yield
        /// null without a message.
        /// </summary>
        public static XElement GetXmlFromIcdPathAndName(string path, string node, string name)
        {
            try
            {


                XElement S2101_Icd = XElement.Load(path);


                List<XElement> match_toplevel_icd_node_list = S2101_Icd.DescendantsAndSelf(node).ToList();
                foreach (XElement bus in match_toplevel_icd_node_list)
                {
                    if (bus.Attribute("name") != null)
                    {
                        if (bus.Attribute("name").Value == name)
                        {
                            return bus;
                        }
                    }
                }
            }
            catch
            {
                
            }
            return null;
        }



        
        public static string ChooseIcdFileDialog()
        {
            // Create OpenFileDialog
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension and default file extension
            dlg.DefaultExt = ".icd";
            dlg.Filter = "interconnect definition (.icd)|*.icd";

            // Display OpenFileDialog by calling ShowDialog method
            Application.Current.MainWindow.Opacity = .70;
            // ShowDialog returns a nullable bool, which is true only when a file was accepted.
            bool ? result = dlg.ShowDialog();
            Application.Current.MainWindow.Opacity = 1.0;

            // Get the selected file name
            if (result == true)
            {
                return dlg.FileName;
            }
            else
            {
                return "";
            }
        }







        /// <summary>
        /// Picks the next of 17 brushes, with LightGray listed twice, by advancing a counter stored
        /// in settings. The rotation therefore continues across restarts.
        /// </summary>
        static public Brush GetNewColorBrush()
        {
            List<Brush> brushes = new List<Brush>();
            brushes.Add(Brushes.Tomato);
            brushes.Add(Brushes.LightGreen);
            brushes.Add(Brushes.LightPink);
            brushes.Add(Brushes.LightSkyBlue);
            brushes.Add(Brushes.Lavender);
            brushes.Add(Brushes.LightGray);
            brushes.Add(Brushes.Wheat);
            brushes.Add(Brushes.DarkSeaGreen);
            brushes.Add(Brushes.LightSalmon);
            brushes.Add(Brushes.Tan);
            brushes.Add(Brushes.PaleGoldenrod);
            brushes.Add(Brushes.PaleTurquoise);
            brushes.Add(Brushes.PaleVioletRed);
            brushes.Add(Brushes.Thistle);
            brushes.Add(Brushes.AliceBlue);
            brushes.Add(Brushes.LightGray);
            brushes.Add(Brushes.LightCyan);

            // The counter is saved on every call. For example, a stored 16 becomes 17, and 17 % 17
            // = 0 selects Tomato.
            Properties.Settings.Default.LastColor = Properties.Settings.Default.LastColor + 1;
            Properties.Settings.Default.Save();
            return brushes[Properties.Settings.Default.LastColor % brushes.Count];
        }






        /// <summary>
        /// Plain holder for one FTDI device that exposes a COM port, as filled by
        /// FindFtdiUsbDevices.
        /// </summary>
        public class FTDI_Port
        {
            public string NodeComportName;
            public string NodeDescription;
            public string NodeSerialNumber;
        }


    }
}
