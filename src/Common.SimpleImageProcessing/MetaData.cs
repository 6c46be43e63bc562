/*
 * Holds image metadata as named sections of named items, parsed from and written back to INI-style
 * text. Sections live in a dictionary keyed by name. Every item read goes through ContainsItem
 * first, so an unknown section or item gives a default (TryGet methods) or a thrown Exception (Get
 * methods) rather than a failure inside the section. CreateFromStringINI builds an instance line
 * by line, creating sections on demand through CreateOrGetSection, and SerializeToINI asks each
 * section to render itself. Item storage and type conversion are left to MetaDataSecion.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BraroTec.ProcessingService.Common.Logging;
using System.Text.RegularExpressions;


namespace Common.SimpleImageProcessing
{
    public class MetaData
    {
        /// <summary>
        /// Returns true only for the eleven integral and floating-point type codes listed. Char,
        /// bool, string and any type whose code is Object, including nullable numerics such as
        /// int?, give false.
        /// </summary>
        public static bool IsNumericType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Keyed by section name. CreateOrGetSection checks for the key before calling AddSection,
        /// so the same name is never added twice.
        /// </summary>
        private Dictionary<string, MetaDataSecion> sections = new Dictionary<string, MetaDataSecion>();

        public Dictionary<string, MetaDataSecion> Sections
        {
            get { return sections; }
        }


        public MetaData()
        {

        }

        /// <summary>
        /// Dictionary.Add throws if a section with this name is already present, so new sections
        /// are added through CreateOrGetSection.
        /// </summary>
        private void AddSection(MetaDataSecion section) 
        {
            sections.Add(section.Name, section);
        }

        /// <summary>
        /// Both levels must exist. Checking the section first keeps the indexer from throwing
        /// KeyNotFoundException when the section is missing.
        /// </summary>
        public bool ContainsItem(string section, string name)
        {
            if (!sections.ContainsKey(section))
                return false;

            if (!sections[section].ContainsItem(name))
                return false;

            return true;
        }

        /// <summary>
        /// Returns the existing section for the name, or creates, registers and returns a new empty
        /// one, so repeated calls with the same name share one instance.
        /// </summary>
        public MetaDataSecion CreateOrGetSection(string name) 
        {
            if (sections.ContainsKey(name))
                return sections[name];

            else
            {
                MetaDataSecion secion = new MetaDataSecion();
                secion.Name = name;
                this.AddSection(secion);
                return secion;
            }
        }

        /// <summary>
        /// Creates the section when it is missing, so writing to an unknown section does not fail.
        /// </summary>
        public void SetItem(string section, string name, object value) 
        {
            MetaDataSecion sec = CreateOrGetSection(section);
            sec.SetItem(name, value);
        }


        /// <summary>
        /// Unlike SetItem, does nothing when either the section or the item is absent, so it never
        /// creates new entries.
        /// </summary>
        public void SetItemIfExists(string section, string name, object value)
        {
            if (ContainsItem(section, name))
                sections[section].SetItem(name, value);
        }


        /// <summary>
        /// A missing item yields false with value 0.0. When the item is present, both the parse and
        /// the result flag come from the section.
        /// </summary>
        public bool TryGetItemDouble(string section, string name, out Double value) 
        {
            if (!ContainsItem(section, name)) 
            {
                value = 0.0;
                return false;
            }

            return sections[section].TryGetItemDouble(name, out value);
        }


        public bool TryGetItemInt(string section, string name, out Int32 value)
        {
            if (!ContainsItem(section, name))
            {
                value = 0;
                return false;
            }

            return sections[section].TryGetItemInt(name, out value);
        }

        /// <summary>
        /// A missing item gives false and an empty string; the integer and bool variants follow the
        /// same pattern with 0 and false.
        /// </summary>
        public bool TryGetItemString(string section, string name, out String value)
        {
            if (!ContainsItem(section, name))
            {
                value = "";
                return false;
            }

            return sections[section].TryGetItemString(name, out value);
        }


        public bool TryGetItemBool(string section, string name, out bool value)
        {
            if (!ContainsItem(section, name))
            {
                value = false;
                return false;
            }

            return sections[section].TryGetItemBool(name, out value);
        }

        /// <summary>
        /// Returns the stored object as the section holds it, with no conversion.
        /// </summary>
        public bool TryGetItem(string section, string name, out object value)
        {
            if (!ContainsItem(section, name))
            {
                value = null;
                return false;
            }

            value = sections[section].GetItem(name);
            return true;
        }

        /// <summary>
        /// Throws a plain Exception naming the path when the item is absent, e.g. "item Camera/Gain
        /// doesn't exists". The other Get methods share this check.
        /// </summary>
        public Double GetItemDouble(string section, string name)
        {
            if (!ContainsItem(section, name))
                throw new Exception(String.Format("item {0}/{1} doesn't exists", section, name));

            return sections[section].GetItemDouble(name);
        }

        public Int32 GetItemInt(string section, string name)
        {
            if (!ContainsItem(section, name))
                throw new Exception(String.Format("item {0}/{1} doesn't exists", section, name));

            return sections[section].GetItemInt(name);
        }

        public String GetItemString(string section, string name)
        {
            if (!ContainsItem(section, name))
                throw new Exception(String.Format("item {0}/{1} doesn't exists", section, name));

            return sections[section].GetItemString(name);
        }


        public Boolean GetItemBool(string section, string name)
        {
            if (!ContainsItem(section, name))
                throw new Exception(String.Format("item {0}/{1} doesn't exists", section, name));

            return sections[section].GetItemBool(name);
        }


        public object GetItem(string section, string name)
        {
            if (!ContainsItem(section, name))
                throw new Exception(String.Format("item {0}/{1} doesn't exists", section, name));

            return sections[section].GetItem(name);
        }


        /// <summary>
        /// A line counts as a comment only if its first character is a semicolon. The caller trims
        /// the line first, so indented comments are recognized.
        /// </summary>
        private bool IsComment(string line)
        {
            return line.StartsWith(";");
        }



        /// <summary>
        /// Parses INI-style text into a new MetaData. Null or empty input returns an empty
        /// instance.
        /// </summary>
        public static MetaData CreateFromStringINI(string text)
        {
            MetaData data = new MetaData();

            if (String.IsNullOrEmpty(text))
                return data;


            try
            {
                // Tracks the section that following key=value lines belong to. It stays null until
                // the first header or the first pair.
                MetaDataSecion actualSection = null;


                // Splitting on \r and \n separately and dropping empty entries handles \r\n, \n
                // and \r line endings without producing blank lines.
                string[] lines = text.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var l in lines)
                {
                    string line = l.Trim();

                    if (data.IsComment(line))
                        continue;

                    //section
                    var reg = new Regex(@"^\[(.*)\]$");
                    // A line that is wholly bracketed, e.g. "[Camera]", starts section "Camera". A
                    // later header with the same name reopens that section instead of adding a
                    // duplicate.
                    var match = reg.Match(line);
                    if (match.Success)
                    {
                        var name = match.Groups[1].Value;
                        actualSection = data.CreateOrGetSection(name);
                        continue;
                    }


                    //parameter
                    var regPair = new Regex(@"([A-Za-z0-9_]+)\s*=\s*(.*)");
                    // The name is a run of letters, digits or underscores followed by "=". The
                    // value is everything after "=" and any spaces, passed on as a string. For
                    // example, "Gain = 2.5" stores "2.5" under "Gain". Lines matching neither
                    // pattern are ignored.
                    var pairMatch = regPair.Match(line);
                    if (pairMatch.Success)
                    {

                        var name = pairMatch.Groups[1].Value;
                        var value = pairMatch.Groups[2].Value;

                        // Pairs that appear before any header go into a section named
                        // "__globalsecion".
                        if (actualSection == null)
                            actualSection = data.CreateOrGetSection("__globalsecion");

                        actualSection.SetItem(name, value);
                    }


                }
            }
            catch (Exception ex)
            {
                // An exception is logged together with the full input text, and the partly filled
                // data is still returned; parse errors are not rethrown.
                LogFactory.IO.Error(String.Format("Error in image metadata: {0}: {1}", text, ex));
            }

            return data;
        }

        /// <summary>
        /// Concatenates each section's own INI text in the order sections.Values yields them. No
        /// separator is added here between sections.
        /// </summary>
        public String SerializeToINI()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var sec in sections.Values)
            {
                sb.Append(sec.SerializeToINI());
            }

            return sb.ToString();

        }
    }
}
